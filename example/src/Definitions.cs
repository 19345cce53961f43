// Example host, a plain stand-in for SharePoint's web front end (not SharePoint, not part of the product).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace Zalvetra.Example
{
	/// <summary>The column types "Create column" offers: SharePoint's built-in ones and the user-creatable field type definitions.</summary>
	public static class FieldTypes
	{
		public class Info { public string TypeName, DisplayName, EditorControl; }

		static readonly string[][] builtIn =
		{
			new[] { "Text", "Single line of text" }, new[] { "Note", "Multiple lines of text" }, new[] { "Number", "Number" },
			new[] { "DateTime", "Date and Time" }, new[] { "Boolean", "Yes/No" }, new[] { "User", "Person or Group" }, new[] { "URL", "Hyperlink or Picture" },
		};

		public static List<Info> All()
		{
			var result = builtIn.Select(b => new Info { TypeName = b[0], DisplayName = b[1] }).ToList();
			foreach (SPFieldTypeDefinition d in SPContext.Current.Web.FieldTypeDefinitionCollection)
				if (d.UserCreatable && !result.Any(r => r.TypeName == d.TypeName))
					result.Add(new Info { TypeName = d.TypeName, DisplayName = d.TypeDisplayName ?? d.TypeName, EditorControl = d.FieldEditorUserControl });
			return result;
		}
	}

	/// <summary>The site templates the new-site page lists (the site collection's web templates).</summary>
	public static class SiteTemplates
	{
		public static IEnumerable<SPWebTemplate> All()
		{
			return SPContext.Current.Site.GetWebTemplates(1033).Cast<SPWebTemplate>();
		}
	}

	/// <summary>
	/// The project's form view for an item: the content type's form template for the mode (FormTemplates in its
	/// XmlDocuments, as SharePoint reads it) or a control template named &lt;content type&gt;Form.ascx; the file is looked up
	/// under /_controltemplates. Null when the project ships none (the plain list form is used).
	/// </summary>
	public static class FormViews
	{
		const string FormsNs = "http://schemas.microsoft.com/sharepoint/v3/contenttype/forms";

		public static string Find(SPList list, SPListItem item, SPControlMode mode)
		{
			SPContentType ct = null;
			try
			{
				var id = item["ContentTypeId"];
				if (id != null) ct = list.ContentTypes.Cast<SPContentType>().FirstOrDefault(c => c.Id.ToString() == id.ToString());
			}
			catch (ArgumentException) { }
			ct = ct ?? list.ContentTypes.Cast<SPContentType>().FirstOrDefault();
			if (ct == null) return null;

			string name = null;
			var doc = ct.XmlDocuments[FormsNs];
			if (doc != null)
			{
				var x = System.Xml.Linq.XDocument.Parse(doc).Root;
				var el = x.Elements().FirstOrDefault(e => e.Name.LocalName == (mode == SPControlMode.New ? "New" : mode == SPControlMode.Edit ? "Edit" : "Display"));
				if (el != null && el.Value.Trim() != "ListForm") name = el.Value.Trim();
			}
			name = name ?? ct.Name + "Form";
			var root = HostingEnvironment.MapPath("~/_controltemplates");
			if (!Directory.Exists(root)) return null;
			var file = Directory.GetFiles(root, name + ".ascx", SearchOption.AllDirectories).FirstOrDefault();
			return file == null ? null : "~/_controltemplates/" + file.Substring(root.Length).TrimStart('/');
		}
	}
}
