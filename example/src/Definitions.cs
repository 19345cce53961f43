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
	/// The project's form view for an item: the rendering template its content type names for the mode (NewFormTemplateName,
	/// EditFormTemplateName, DisplayFormTemplateName, from FormTemplates in its XmlDocuments), looked up as &lt;name&gt;.ascx under
	/// /_controltemplates. Null for SharePoint's own "ListForm" or when no such file exists (the plain list form is used).
	/// </summary>
	public static class FormViews
	{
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

			var name = mode == SPControlMode.New ? ct.NewFormTemplateName : mode == SPControlMode.Edit ? ct.EditFormTemplateName : ct.DisplayFormTemplateName;
			if (string.IsNullOrEmpty(name) || name == "ListForm") return null;
			var root = HostingEnvironment.MapPath("~/_controltemplates");
			if (!Directory.Exists(root)) return null;
			var file = Directory.GetFiles(root, name + ".ascx", SearchOption.AllDirectories).FirstOrDefault();
			return file == null ? null : "~/_controltemplates/" + file.Substring(root.Length).TrimStart('/');
		}
	}
}
