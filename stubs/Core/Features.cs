// Plain in-memory stand-in for SharePoint (not SharePoint): features, feature/field type/site template definitions read from
// the folders the host registers (SPFarm.AddDefinitionFolder), provisioning providers, and the base schema of new webs and lists.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
	/// <summary>
	/// Reads feature, field type and site template definitions lazily from XML files under the
	/// host's registered folders and caches them until Reset. Activation through
	/// SPFeatureCollection.Add checks scope and duplicates, provisions the feature's Field,
	/// ContentType, ListInstance and Receivers elements on its web or on a site's root web, then
	/// calls its receiver. SPBaseSchema gives each new web and list its starting columns, content
	/// types and view.
	/// </summary>
	public enum SPFeatureScope { Farm = 0, WebApplication = 1, Site = 2, Web = 3, ScopeInvalid = 4 }

	public partial class SPFeatureDefinition
	{
		internal XElement Xml;
		public Guid Id { get; internal set; }
		public string DisplayName { get; internal set; }
		public SPFeatureScope Scope { get; internal set; }
		public string ReceiverAssembly { get; internal set; }
		public string ReceiverClass { get; internal set; }
		/// <summary>The folder holding Feature.xml.</summary>
		public string RootDirectory { get; internal set; }

		/// <summary>The elements of the feature's element manifests.</summary>
		public SPElementDefinitionCollection GetElementDefinitions(CultureInfo culture)
		{
			var result = new SPElementDefinitionCollection();
			foreach (var m in Xml.Descendants(SPDefinitions.Ns + "ElementManifest"))
			{
				var doc = XDocument.Load(Path.Combine(RootDirectory, SPDefinitions.LocalPath((string)m.Attribute("Location"))));
				foreach (var el in doc.Root.Elements())
				{
					var xd = new XmlDocument();
					xd.LoadXml(el.ToString());
					result.Add(new SPElementDefinition { ElementType = el.Name.LocalName, XmlDefinition = xd.DocumentElement, FeatureDefinition = this });
				}
			}
			return result;
		}
	}

	public partial class SPElementDefinition
	{
		public string ElementType { get; internal set; }
		public XmlNode XmlDefinition { get; internal set; }
		public SPFeatureDefinition FeatureDefinition { get; internal set; }
	}

	public partial class SPElementDefinitionCollection : List<SPElementDefinition> { }

	public partial class SPFeature
	{
		internal SPFeature(SPFeatureDefinition definition, object parent) { Definition = definition; Parent = parent; }
		public SPFeatureDefinition Definition { get; }
		public Guid DefinitionId { get { return Definition.Id; } }
		/// <summary>The SPWeb, SPSite, SPWebApplication or SPWebService the feature is active on.</summary>
		public object Parent { get; }
	}

	/// <summary>The active features of a web, site, web application or the farm.</summary>
	public partial class SPFeatureCollection : IEnumerable
	{
		readonly object parent;
		readonly SPFeatureScope scope;
		readonly List<SPFeature> features = new List<SPFeature>();
		internal SPFeatureCollection(object parent, SPFeatureScope scope) { this.parent = parent; this.scope = scope; }

		public int Count { get { return features.Count; } }
		/// <summary>The active feature with this definition id, or null.</summary>
		public SPFeature this[Guid featureId] { get { return features.FirstOrDefault(f => f.DefinitionId == featureId); } }

		public SPFeature Add(Guid featureId) { return Add(featureId, false); }

		/// <summary>Activates the feature: provisions its elements on this scope and calls its receiver's FeatureActivated.</summary>
		public SPFeature Add(Guid featureId, bool force)
		{
			var def = SPDefinitions.Feature(featureId);
			if (def == null) throw new InvalidOperationException("Feature '" + featureId + "' is not installed in this farm, and cannot be added to this scope.");
			if (def.Scope != scope) throw new InvalidOperationException("Feature '" + featureId + "' has scope " + def.Scope + " and cannot be activated at scope " + scope + ".");
			var existing = this[featureId];
			if (existing != null)
			{
				if (!force) throw new InvalidOperationException("Feature '" + featureId + "' is already activated at scope '" + scope + "'.");
				features.Remove(existing);
			}
			// Activation dependencies in Feature.xml are neither checked nor activated here,
			// unlike SharePoint, which requires or activates a feature's dependencies before the
			// feature itself.
			var feature = new SPFeature(def, parent);
			features.Add(feature);
			SPDefinitions.ProvisionElements(feature);
			var receiver = SPDefinitions.Receiver(def);
			if (receiver != null) receiver.FeatureActivated(new SPFeatureReceiverProperties(feature));
			return feature;
		}

		public void Remove(Guid featureId) { Remove(featureId, false); }
		public void Remove(Guid featureId, bool force)
		{
			var feature = this[featureId];
			if (feature == null) throw new InvalidOperationException("Feature '" + featureId + "' is not activated at this scope.");
			var receiver = SPDefinitions.Receiver(feature.Definition);
			if (receiver != null) receiver.FeatureDeactivating(new SPFeatureReceiverProperties(feature));
			features.Remove(feature);
		}

		public IEnumerator GetEnumerator() { return features.ToList().GetEnumerator(); }
	}

	public partial class SPFeatureReceiverProperties
	{
		public SPFeatureReceiverProperties() { }
		internal SPFeatureReceiverProperties(SPFeature feature) { Feature = feature; Definition = feature.Definition; }
		public SPFeature Feature { get; internal set; }
		public SPFeatureDefinition Definition { get; internal set; }
	}

	public abstract partial class SPFeatureReceiver
	{
		public virtual void FeatureActivated(SPFeatureReceiverProperties properties) { }
		public virtual void FeatureDeactivating(SPFeatureReceiverProperties properties) { }
		public virtual void FeatureInstalled(SPFeatureReceiverProperties properties) { }
		public virtual void FeatureUninstalling(SPFeatureReceiverProperties properties) { }
	}

	public abstract partial class SPWebProvisioningProvider
	{
		public abstract void Provision(SPWebProvisioningProperties props);
	}

	public partial class SPWebProvisioningProperties
	{
		internal SPWebProvisioningProperties(SPWeb web, string data) { Web = web; Data = data; }
		public SPWeb Web { get; }
		/// <summary>The ProvisionData of the site template's configuration.</summary>
		public string Data { get; }
	}

	public partial class SPWebTemplate
	{
		public string Description { get; internal set; }
		public int ID { get; internal set; }
		public bool IsHidden { get; internal set; }
		internal string ProvisionAssembly;
		internal string ProvisionClass;
		internal string ProvisionData;
	}

	public partial class SPWebTemplateCollection : IEnumerable
	{
		readonly List<SPWebTemplate> templates;
		internal SPWebTemplateCollection(List<SPWebTemplate> templates) { this.templates = templates; }
		public int Count { get { return templates.Count; } }
		public SPWebTemplate this[int index] { get { return templates[index]; } }
		public SPWebTemplate this[string name] { get { return templates.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)); } }
		public IEnumerator GetEnumerator() { return templates.GetEnumerator(); }
	}

	public partial class SPFieldTypeDefinition
	{
		public string TypeName { get; internal set; }
		public string ParentType { get; internal set; }
		public string TypeDisplayName { get; internal set; }
		public string FieldTypeClass { get; internal set; }
		public string FieldEditorUserControl { get; internal set; }
		public bool UserCreatable { get; internal set; }
	}

	public partial class SPFieldTypeDefinitionCollection : IEnumerable
	{
		readonly List<SPFieldTypeDefinition> types;
		internal SPFieldTypeDefinitionCollection(List<SPFieldTypeDefinition> types) { this.types = types; }
		public int Count { get { return types.Count; } }
		public SPFieldTypeDefinition this[string typeName] { get { return types.FirstOrDefault(t => t.TypeName == typeName); } }
		public IEnumerator GetEnumerator() { return types.GetEnumerator(); }
	}

	public partial class SPSite
	{
		/// <summary>The site templates of the registered webtemp_*.xml files (names "NAME#configuration").</summary>
		public SPWebTemplateCollection GetWebTemplates(uint lcid) { return new SPWebTemplateCollection(SPDefinitions.WebTemplates.Where(t => !t.IsHidden).ToList()); }
	}

	public partial class SPWeb
	{
		/// <summary>The field types of the registered fldtypes_*.xml files.</summary>
		public SPFieldTypeDefinitionCollection FieldTypeDefinitionCollection { get { return new SPFieldTypeDefinitionCollection(SPDefinitions.FieldTypes); } }
	}

	/// <summary>Reads the feature, field type and site template definitions in the registered folders and provisions them.</summary>
	internal static class SPDefinitions
	{
		internal static readonly XNamespace Ns = "http://schemas.microsoft.com/sharepoint/";
		static List<SPFeatureDefinition> features;
		static List<SPFieldTypeDefinition> fieldTypes;
		static List<SPWebTemplate> webTemplates;
		static readonly object sync = new object();

		internal static void Reset() { lock (sync) { features = null; fieldTypes = null; webTemplates = null; } }

		internal static string LocalPath(string location) { return location.Replace('\\', Path.DirectorySeparatorChar); }

		static IEnumerable<string> Files(Func<string, bool> nameMatch)
		{
			List<string> folders;
			lock (SPFarm.Local.DefinitionFolders) folders = SPFarm.Local.DefinitionFolders.ToList();
			return folders.Where(Directory.Exists)
				.SelectMany(d => Directory.GetFiles(d, "*.xml", SearchOption.AllDirectories))
				.Where(f => nameMatch(Path.GetFileName(f).ToLowerInvariant()) && !f.Contains("/bin/") && !f.Contains("/obj/")).Distinct();
		}

		static void Load()
		{
			lock (sync)
			{
				if (features != null) return;
				features = new List<SPFeatureDefinition>();
				foreach (var file in Files(n => n == "feature.xml"))
				{
					var x = XDocument.Load(file).Root;
					if (x.Name != Ns + "Feature") continue;
					SPFeatureScope scope;
					Enum.TryParse((string)x.Attribute("Scope") ?? "Web", true, out scope);
					features.Add(new SPFeatureDefinition
					{
						Xml = x, Id = new Guid((string)x.Attribute("Id")), DisplayName = (string)x.Attribute("Title"), Scope = scope,
						ReceiverAssembly = (string)x.Attribute("ReceiverAssembly"), ReceiverClass = (string)x.Attribute("ReceiverClass"),
						RootDirectory = Path.GetDirectoryName(file)
					});
				}
				fieldTypes = new List<SPFieldTypeDefinition>();
				foreach (var file in Files(n => n.StartsWith("fldtypes")))
					foreach (var ft in XDocument.Load(file).Root.Elements().Where(e => e.Name.LocalName == "FieldType"))
					{
						Func<string, string> v = name => ft.Elements().Where(e => e.Name.LocalName == "Field" && (string)e.Attribute("Name") == name).Select(e => e.Value.Trim()).FirstOrDefault();
						fieldTypes.Add(new SPFieldTypeDefinition
						{
							TypeName = v("TypeName"), ParentType = v("ParentType"), TypeDisplayName = v("TypeDisplayName"),
							FieldTypeClass = v("FieldTypeClass"), FieldEditorUserControl = v("FieldEditorUserControl"), UserCreatable = !string.Equals(v("UserCreatable"), "FALSE", StringComparison.OrdinalIgnoreCase)
						});
					}
				webTemplates = new List<SPWebTemplate>();
				foreach (var file in Files(n => n.StartsWith("webtemp")))
					foreach (var t in XDocument.Load(file).Root.Elements().Where(e => e.Name.LocalName == "Template"))
						foreach (var c in t.Elements().Where(e => e.Name.LocalName == "Configuration"))
							webTemplates.Add(new SPWebTemplate((string)t.Attribute("Name") + "#" + (string)c.Attribute("ID"), (string)c.Attribute("Title"))
							{
								Description = (string)c.Attribute("Description"), ID = (int?)t.Attribute("ID") ?? 0,
								IsHidden = string.Equals((string)c.Attribute("Hidden"), "TRUE", StringComparison.OrdinalIgnoreCase),
								ProvisionAssembly = (string)c.Attribute("ProvisionAssembly"), ProvisionClass = (string)c.Attribute("ProvisionClass"), ProvisionData = (string)c.Attribute("ProvisionData")
							});
			}
		}

		internal static SPFeatureDefinition Feature(Guid id) { lock (sync) { Load(); return features.FirstOrDefault(f => f.Id == id); } }
		internal static List<SPFieldTypeDefinition> FieldTypes { get { lock (sync) { Load(); return fieldTypes; } } }
		internal static List<SPWebTemplate> WebTemplates { get { lock (sync) { Load(); return webTemplates; } } }

		internal static SPFeatureReceiver Receiver(SPFeatureDefinition def)
		{
			if (string.IsNullOrEmpty(def.ReceiverClass)) return null;
			return (SPFeatureReceiver)Activator.CreateInstance(SPItemStore.FindType(def.ReceiverAssembly, def.ReceiverClass));
		}

		/// <summary>A custom field type's class (FieldTypeClass of its fldtypes definition), created as SharePoint does; null for unknown types.</summary>
		internal static SPField CreateCustomField(SPFieldCollection fields, string typeName, string displayName)
		{
			var def = FieldTypes.FirstOrDefault(t => t.TypeName == typeName);
			if (def == null || string.IsNullOrEmpty(def.FieldTypeClass)) return null;
			var comma = def.FieldTypeClass.IndexOf(',');
			var type = SPItemStore.FindType(def.FieldTypeClass.Substring(comma + 1).Trim(), def.FieldTypeClass.Substring(0, comma).Trim());
			return (SPField)Activator.CreateInstance(type, fields, typeName, displayName);
		}

		/// <summary>Runs a site template on a web: a configuration with a provisioning provider calls it; other templates are only recorded.</summary>
		internal static void ProvisionWeb(SPWeb web, string name, int configuration)
		{
			var t = WebTemplates.FirstOrDefault(x => string.Equals(x.Name, name + "#" + configuration, StringComparison.OrdinalIgnoreCase));
			if (t == null || string.IsNullOrEmpty(t.ProvisionClass)) return;
			var provider = (SPWebProvisioningProvider)Activator.CreateInstance(SPItemStore.FindType(t.ProvisionAssembly, t.ProvisionClass));
			provider.Provision(new SPWebProvisioningProperties(web, t.ProvisionData));
		}

		/// <summary>Activates on the web the features stapled to its template: FeatureSiteTemplateAssociation elements of the active farm, web application and site features.</summary>
		internal static void ActivateStapledFeatures(SPWeb web, string template)
		{
			var active = SPWebService.ContentService.Features.Cast<SPFeature>().Concat(web.Site.WebApplication.Features.Cast<SPFeature>()).Concat(web.Site.Features.Cast<SPFeature>());
			foreach (var el in active.SelectMany(f => f.Definition.GetElementDefinitions(CultureInfo.InvariantCulture)).Where(e => e.ElementType == "FeatureSiteTemplateAssociation").Select(e => (XmlElement)e.XmlDefinition).ToList())
			{
				var id = new Guid(el.GetAttribute("Id"));
				if (string.Equals(el.GetAttribute("TemplateName"), template, StringComparison.OrdinalIgnoreCase) && web.Features[id] == null) web.Features.Add(id);
			}
		}

		/// <summary>Provisions the element kinds the project's feature files use: Field, ContentType, ListInstance, Receivers (CustomAction and Control are read by the host from GetElementDefinitions).</summary>
		internal static void ProvisionElements(SPFeature feature)
		{
			SPWeb web = feature.Parent as SPWeb ?? (feature.Parent is SPSite ? ((SPSite)feature.Parent).RootWeb : null);
			if (web == null) return;
			foreach (var m in feature.Definition.Xml.Descendants(Ns + "ElementManifest"))
			{
				var doc = XDocument.Load(Path.Combine(feature.Definition.RootDirectory, LocalPath((string)m.Attribute("Location"))));
				foreach (var el in doc.Root.Elements())
				{
					switch (el.Name.LocalName)
					{
						case "Field": AddField(web.Fields, StripNs(el)); break;
						case "ContentType": AddContentType(web, el); break;
						case "ListInstance": AddListInstance(web, el, feature.Definition.RootDirectory); break;
						case "Receivers": AddReceivers(web, el); break;
					}
				}
			}
		}

		static XElement StripNs(XElement el)
		{
			var copy = new XElement(el.Name.LocalName, el.Attributes().Where(a => !a.IsNamespaceDeclaration),
				el.Nodes().Select(n => n is XElement ? (object)StripNs((XElement)n) : n));
			return copy;
		}

		internal static void AddField(SPFieldCollection fields, XElement xml)
		{
			var id = (string)xml.Attribute("ID");
			if (id != null && fields.Contains(new Guid(id))) return;
			if (fields.ContainsField((string)xml.Attribute("Name"))) return;
			var web = fields.Web;
			var list = (string)xml.Attribute("List");
			Guid g;
			if (fields.List != null && list != null && !Guid.TryParse(list, out g))
			{
				try { xml.SetAttributeValue("List", web.GetList(SPUrlUtilityCore.Combine(web.ServerRelativeUrl, list)).ID.ToString("B")); }
				catch (FileNotFoundException) { }
			}
			if (xml.Attribute("StaticName") == null) xml.SetAttributeValue("StaticName", (string)xml.Attribute("Name"));
			if (xml.Attribute("DisplayName") == null) xml.SetAttributeValue("DisplayName", (string)xml.Attribute("Name"));
			if (xml.Attribute("ID") == null) xml.SetAttributeValue("ID", Guid.NewGuid().ToString("B"));
			fields.AddSchema(xml);
		}

		static void AddContentType(SPWeb web, XElement el)
		{
			var id = new SPContentTypeId((string)el.Attribute("ID"));
			if (web.ContentTypes[id] != null) return;
			var ct = web.ContentTypes.AddRaw(id, (string)el.Attribute("Name"));
			ct.Group = (string)el.Attribute("Group");
			ct.Description = (string)el.Attribute("Description");
			var available = web.AvailableContentTypes;
			for (var p = id.Parent; ; p = p.Parent)
			{
				var parent = available[p];
				if (parent != null) { foreach (SPFieldLink l in parent.FieldLinks) ct.FieldLinks.Add(l); break; }
				if (p == SPContentTypeId.Empty) break;
			}
			var fields = web.AvailableFields;
			foreach (var r in el.Elements().Where(e => e.Name.LocalName == "FieldRefs").Elements())
			{
				var name = (string)r.Attribute("Name");
				var rid = (string)r.Attribute("ID");
				var f = (rid != null ? fields.Cast<SPField>().FirstOrDefault(x => x.Id == new Guid(rid)) : null) ?? fields.Find(name);
				if (f != null) ct.FieldLinks.Add(new SPFieldLink(f));
			}
			foreach (var d in el.Descendants().Where(e => e.Name.LocalName == "XmlDocument"))
				if (d.Elements().Any()) ct.XmlDocuments.Add(new XElement(d.Elements().First()));
		}

		static void AddListInstance(SPWeb web, XElement el, string root)
		{
			var url = (string)el.Attribute("Url");
			var title = (string)el.Attribute("Title");
			if (web.Lists.TryGetList(title) != null) return;
			var id = web.Lists.Add(title, (string)el.Attribute("Description") ?? "", url, (string)el.Attribute("FeatureId"), (int?)el.Attribute("TemplateType") ?? 100, null);
			var list = web.Lists[id];
			list.OnQuickLaunch = string.Equals((string)el.Attribute("OnQuickLaunch"), "TRUE", StringComparison.OrdinalIgnoreCase);
			var schemaFile = (string)el.Attribute("CustomSchema");
			if (schemaFile == null) return;
			var schema = XDocument.Load(Path.Combine(root, LocalPath(schemaFile))).Root;
			var meta = schema.Elements().FirstOrDefault(e => e.Name.LocalName == "MetaData");
			if (meta == null) return;
			list.ContentTypesEnabled = string.Equals((string)schema.Attribute("EnableContentTypes"), "TRUE", StringComparison.OrdinalIgnoreCase);
			foreach (var f in meta.Elements().Where(e => e.Name.LocalName == "Fields").Elements()) AddField(list.Fields, StripNs(f));
			var refs = meta.Elements().Where(e => e.Name.LocalName == "ContentTypes").Elements().ToList();
			if (refs.Count > 0)
			{
				foreach (SPContentType ct in list.ContentTypes) list.ContentTypes.Delete(ct.Id);
				var available = web.AvailableContentTypes;
				foreach (var r in refs)
				{
					var ct = available[new SPContentTypeId((string)r.Attribute("ID"))];
					if (ct != null) list.ContentTypes.Add(ct);
				}
			}
			var views = meta.Elements().Where(e => e.Name.LocalName == "Views").Elements().ToList();
			if (views.Count > 0) list.Views.views.Clear();
			foreach (var v in views)
			{
				var fieldsEl = v.Elements().FirstOrDefault(e => e.Name.LocalName == "ViewFields");
				var names = fieldsEl == null ? new string[0] : fieldsEl.Elements().Select(e => (string)e.Attribute("Name")).ToArray();
				var query = v.Elements().FirstOrDefault(e => e.Name.LocalName == "Query");
				var rowLimit = v.Elements().FirstOrDefault(e => e.Name.LocalName == "RowLimit");
				var sc = new System.Collections.Specialized.StringCollection();
				sc.AddRange(names);
				var view = list.Views.Add((string)v.Attribute("DisplayName") ?? "All Items", sc,
					query == null ? "" : string.Concat(StripNs(query).Nodes().Select(n => n.ToString(SaveOptions.DisableFormatting))),
					rowLimit == null ? 30u : uint.Parse(rowLimit.Value.Trim()), true, string.Equals((string)v.Attribute("DefaultView"), "TRUE", StringComparison.OrdinalIgnoreCase));
				SPViewScope scope;
				if (Enum.TryParse((string)v.Attribute("Scope") ?? "", out scope)) view.Scope = scope;
				view.Hidden = string.Equals((string)v.Attribute("Hidden"), "TRUE", StringComparison.OrdinalIgnoreCase);
			}
		}

		static void AddReceivers(SPWeb web, XElement el)
		{
			var listUrl = (string)el.Attribute("ListUrl");
			var templateId = (string)el.Attribute("ListTemplateId");
			var lists = web.Lists.Cast<SPList>().Where(l =>
				(listUrl != null && string.Equals(l.RootFolder.Url, listUrl.Trim('/'), StringComparison.OrdinalIgnoreCase)) ||
				(templateId != null && ((int)l.BaseTemplate).ToString() == templateId)).ToList();
			foreach (var list in lists)
				foreach (var r in el.Elements().Where(e => e.Name.LocalName == "Receiver"))
				{
					Func<string, string> v = name => r.Elements().Where(e => e.Name.LocalName == name).Select(e => e.Value.Trim()).FirstOrDefault();
					var def = list.EventReceivers.Add();
					def.Name = v("Name");
					def.Type = (SPEventReceiverType)Enum.Parse(typeof(SPEventReceiverType), v("Type"));
					def.Assembly = v("Assembly");
					def.Class = v("Class");
					def.Data = v("Data");
					int seq;
					if (int.TryParse(v("SequenceNumber"), out seq)) def.SequenceNumber = seq;
					def.Update();
				}
		}
	}

	/// <summary>What every new web and list starts with: base columns and base content types.</summary>
	internal static class SPBaseSchema
	{
		static readonly string[] BaseFields =
		{
			"ID:Counter:RO", "Title:Text", "ContentTypeId:ContentTypeId:H", "ContentType:Computed:RO", "FileLeafRef:File:RO", "FileRef:Text:H",
			"FileDirRef:Text:H", "FSObjType:Integer:H", "UniqueId:Guid:H", "Author:User:RO", "Editor:User:RO", "Created:DateTime:RO",
			"Modified:DateTime:RO", "Attachments:Attachments:RO", "LinkTitle:Computed:RO", "LinkTitleNoMenu:Computed:RO", "LinkFilename:Computed:RO",
		};
		static readonly string[] SiteColumns =
		{
			"Location:Text", "EventDate:DateTime", "EndDate:DateTime", "Description:Note", "fAllDayEvent:AllDayEvent", "fRecurrence:Recurrence",
			"Workspace:CrossProjectLink", "WorkspaceLink:Integer",
			"FirstName:Text", "FullName:Text", "Email:Text", "Company:Text", "JobTitle:Text", "WorkPhone:Text", "HomePhone:Text", "CellPhone:Text",
			"WorkFax:Text", "WorkAddress:Note", "WorkCity:Text", "WorkState:Text", "WorkZip:Text", "WorkCountry:Text", "WebPage:URL", "Comments:Note",
			"PercentComplete:Number", "StartDate:DateTime", "TaskStatus:Choice", "TaskDueDate:DateTime", "Priority:Choice", "Body:Note", "AssignedTo:User",
		};
		static readonly Dictionary<string, Guid> fixedIds = new Dictionary<string, Guid>
		{
			{ "ID", SPBuiltInFieldId.ID }, { "Title", SPBuiltInFieldId.Title }, { "ContentType", SPBuiltInFieldId.ContentType }, { "ContentTypeId", SPBuiltInFieldId.ContentTypeId },
			{ "FileLeafRef", SPBuiltInFieldId.FileLeafRef }, { "FileRef", SPBuiltInFieldId.FileRef }, { "FileDirRef", SPBuiltInFieldId.FileDirRef }, { "FSObjType", SPBuiltInFieldId.FSObjType },
			{ "UniqueId", SPBuiltInFieldId.UniqueId }, { "Author", SPBuiltInFieldId.Author }, { "Editor", SPBuiltInFieldId.Editor }, { "Created", SPBuiltInFieldId.Created },
			{ "Modified", SPBuiltInFieldId.Modified }, { "Attachments", SPBuiltInFieldId.Attachments }, { "LinkTitle", SPBuiltInFieldId.LinkTitle },
		};

		static XElement Schema(string spec)
		{
			var p = spec.Split(':');
			var name = p[0];
			Guid id;
			// Columns outside this table get a GUID hashed from their name, stable across runs,
			// rather than the fixed built-in field ids SharePoint uses for columns such as
			// Location or EventDate.
			if (!fixedIds.TryGetValue(name, out id)) id = GuidFor(name);
			var x = new XElement("Field", new XAttribute("ID", id.ToString("B")), new XAttribute("Name", name), new XAttribute("StaticName", name),
				new XAttribute("DisplayName", name == "LinkTitle" || name == "LinkTitleNoMenu" ? "Title" : name == "LinkFilename" ? "Name" : name), new XAttribute("Type", p[1]));
			if (p.Length > 2 && p[2] == "RO") x.SetAttributeValue("ReadOnly", "TRUE");
			if (p.Length > 2 && p[2] == "H") { x.SetAttributeValue("Hidden", "TRUE"); x.SetAttributeValue("ReadOnly", "TRUE"); }
			if (name == "Title") x.SetAttributeValue("Required", "TRUE");
			return x;
		}

		static Guid GuidFor(string name)
		{
			using (var md5 = System.Security.Cryptography.MD5.Create())
				return new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes("base-column:" + name)));
		}

		internal static void AddBaseFields(SPFieldCollection fields)
		{
			foreach (var f in BaseFields) fields.AddSchema(Schema(f));
			// Only the listed site columns are created on the root web; SharePoint's root web
			// holds many more built-in columns, so looking up any other built-in column by name
			// finds nothing here.
			if (fields.Web == null || fields.Web.IsRootWeb) foreach (var f in SiteColumns) fields.AddSchema(Schema(f));
		}

		internal static void AddBaseContentTypes(SPWeb web)
		{
			// Only seven built-in content types are created, and only on the root web.
			// SharePoint's root web has many more, so an AvailableContentTypes lookup for any
			// other built-in id returns null here.
			if (!web.IsRootWeb) return;
			var cts = web.ContentTypes;
			Action<SPContentType, string[]> link = (ct, names) => { foreach (var n in names) ct.FieldLinks.Add(new SPFieldLink(web.Fields.GetFieldByInternalName(n))); };
			link(cts.AddRaw(SPBuiltInContentTypeId.Item, "Item"), new[] { "Title" });
			link(cts.AddRaw(SPBuiltInContentTypeId.Document, "Document"), new[] { "FileLeafRef", "Title" });
			link(cts.AddRaw(SPBuiltInContentTypeId.Folder, "Folder"), new[] { "FileLeafRef" });
			link(cts.AddRaw(SPBuiltInContentTypeId.DocumentSet, "Document Set"), new[] { "FileLeafRef", "Title" });
			link(cts.AddRaw(SPBuiltInContentTypeId.Event, "Event"), new[] { "Title", "Location", "EventDate", "EndDate", "Description", "fAllDayEvent", "fRecurrence", "Workspace" });
			link(cts.AddRaw(SPBuiltInContentTypeId.Contact, "Contact"), new[] { "Title", "FirstName", "FullName", "Email", "Company", "JobTitle", "WorkPhone", "HomePhone", "CellPhone", "WorkFax", "WorkAddress", "WorkCity", "WorkState", "WorkZip", "WorkCountry", "WebPage", "Comments" });
			link(cts.AddRaw(SPBuiltInContentTypeId.Task, "Task"), new[] { "Title", "Priority", "TaskStatus", "PercentComplete", "AssignedTo", "Body", "StartDate", "TaskDueDate" });
		}

		/// <summary>A new list: base columns, the template's default content type (with its columns) and an "All Items" view.</summary>
		internal static void InitList(SPList list)
		{
			foreach (var f in BaseFields) list.Fields.AddSchema(Schema(f));
			SPContentTypeId ctId;
			switch (list.BaseTemplate)
			{
				case SPListTemplateType.DocumentLibrary: case SPListTemplateType.PictureLibrary: case SPListTemplateType.XMLForm: ctId = SPBuiltInContentTypeId.Document; break;
				case SPListTemplateType.Events: ctId = SPBuiltInContentTypeId.Event; break;
				case SPListTemplateType.Contacts: ctId = SPBuiltInContentTypeId.Contact; break;
				case SPListTemplateType.Tasks: case SPListTemplateType.GanttTasks: ctId = SPBuiltInContentTypeId.Task; break;
				default: ctId = SPBuiltInContentTypeId.Item; break;
			}
			var ct = list.ParentWeb.AvailableContentTypes[ctId];
			if (ct != null) list.ContentTypes.Add(ct);
			var sc = new System.Collections.Specialized.StringCollection();
			sc.Add(list.IsLibrary ? "LinkFilename" : "LinkTitle");
			list.Views.Add("All Items", sc, "<OrderBy><FieldRef Name=\"ID\" /></OrderBy>", 30, true, true);
		}
	}
}
