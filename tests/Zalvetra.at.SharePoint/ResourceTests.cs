/*
 * Uses reflection to read the resource designer class in the assembly that holds Entity, checking
 * its key count, that no key resolves to empty text, and one known German value.
 */
using System.Linq;
using System.Reflection;
using Xunit;
using Zalvetra.at.SharePoint.Entities;

namespace Zalvetra.Tests.SharePoint
{
	public class ResourceTests
	{
		/// <summary>Job 15: every key of the 006 designer finds its text in the .resx 006 embeds from 001.</summary>
		[Fact]
		public void Designer_finds_every_key()
		{
			var designer = typeof(Entity).Assembly.GetType("Zalvetra.at.SharePoint.Resources.Zalvetra_SharePoint");
			// Only string-typed properties count as keys, so other static members of the designer
			// stay out of the count of 22.
			var keys = designer.GetProperties(BindingFlags.Static | BindingFlags.NonPublic).Where(p => p.PropertyType == typeof(string)).ToList();
			Assert.Equal(22, keys.Count);
			Assert.All(keys, p => Assert.False(string.IsNullOrEmpty((string)p.GetValue(null)), p.Name));
			Assert.Equal("Speichern", designer.GetProperty("SaveButtonText", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null));
		}
	}
}
