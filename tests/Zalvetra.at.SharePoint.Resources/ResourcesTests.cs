/*
 * Loads the resources assembly by name and reflects over the static non-public string properties
 * of its Zalvetra_SharePoint designer class. It expects exactly 22 such keys, each with non-empty
 * text, and checks one key's exact text.
 */
using System.Linq;
using System.Reflection;
using Xunit;

namespace Zalvetra.Tests.Resources
{
	public class ResourcesTests
	{
		/// <summary>Job 15: every key of the 001 designer finds its text in 001's embedded .resx.</summary>
		[Fact]
		public void Designer_finds_every_key()
		{
			var designer = Assembly.Load("Zalvetra.at.SharePoint.Resources").GetType("Zalvetra.at.SharePoint.Resources.Zalvetra_SharePoint");
			// Keeping only string properties leaves out the designer's ResourceManager and Culture
			// properties.
			var keys = designer.GetProperties(BindingFlags.Static | BindingFlags.NonPublic).Where(p => p.PropertyType == typeof(string)).ToList();
			Assert.Equal(22, keys.Count);
			Assert.All(keys, p => Assert.False(string.IsNullOrEmpty((string)p.GetValue(null)), p.Name));
			Assert.Equal("Am 1) Listen-Objekt ist keine EMails-Empfang aktiv", designer.GetProperty("ErrorNoMailOnList", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null));
		}
	}
}
