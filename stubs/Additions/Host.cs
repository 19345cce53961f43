// Plain in-memory stand-in for SharePoint (not SharePoint): the member the example host's "create column" page uses.
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
	public partial class SPFieldCollection
	{
		/// <summary>A new field object of the given type (base or custom field type class), not yet added to the collection.</summary>
		public SPField CreateNewField(string typeName, string displayName)
		{
			return Create(new XElement("Field", new XAttribute("Type", typeName), new XAttribute("DisplayName", displayName), new XAttribute("Name", MakeInternalName(displayName))));
		}
	}
}
