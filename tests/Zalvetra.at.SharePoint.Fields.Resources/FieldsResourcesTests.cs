/*
 * Loads the resources assembly by name and finds its designer class by reflection, since the class
 * and its properties are not public. It checks that each of the 23 static string properties
 * returns text, that SearchScope is German, and that the dialog header's format placeholder takes
 * a list title.
 */
using System.Linq;
using System.Reflection;
using Xunit;

namespace Zalvetra.Tests.FieldsResources
{
	public class FieldsResourcesTests
	{
		/// <summary>Every key of the 002 designer finds its text in the embedded .resx; the dialog header takes the list title.</summary>
		[Fact]
		public void Designer_finds_every_key_and_the_dialog_header_takes_the_list_title()
		{
			var designer = Assembly.Load("Zalvetra.at.SharePoint.Fields.Resources").GetType("Zalvetra.at.SharePoint.Fields.Resources.Zalvetra_at_SharePoint_LookupPicker");
			var keys = designer.GetProperties(BindingFlags.Static | BindingFlags.NonPublic).Where(p => p.PropertyType == typeof(string)).ToList();
			// Adding or removing a key in the .resx changes this count and fails the check.
			Assert.Equal(23, keys.Count);
			Assert.All(keys, p => Assert.NotNull(p.GetValue(null)));
			Assert.Equal("Suchbereich", designer.GetProperty("SearchScope", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null));
			Assert.Equal("Nachschlagefilter: Kunden", string.Format((string)designer.GetProperty("LookupPickerDialogHeader", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null), "Kunden"));
		}
	}
}
