// Plain in-memory stand-in for SharePoint (not SharePoint): content type ids, content types, field links.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
	/// <summary>A content type id ("0x0101..."): a parent's id is a prefix of its children's ids.</summary>
	[Serializable]
	public partial struct SPContentTypeId : IComparable
	{
		readonly string id;

		public SPContentTypeId(string id)
		{
			if (id == null) throw new ArgumentNullException("id");
			var s = id.Trim();
			if (!s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) || s.Length % 2 != 0 || !System.Text.RegularExpressions.Regex.IsMatch(s.Substring(2), "^[0-9A-Fa-f]*$"))
				throw new ArgumentException("The content type id '" + id + "' is not valid.");
			this.id = "0x" + s.Substring(2).ToUpperInvariant();
		}

		public static readonly SPContentTypeId Empty = new SPContentTypeId("0x");

		string Value { get { return id ?? "0x"; } }

		/// <summary>True when this id equals childId or is a prefix of it (its ancestor); only Empty is a parent of Empty.</summary>
		public bool IsParentOf(SPContentTypeId childId) { return childId.Value.StartsWith(Value, StringComparison.Ordinal); }

		/// <summary>The parent id: drops a trailing "00"+GUID part, or else the last two hex digits.</summary>
		public SPContentTypeId Parent
		{
			get
			{
				var v = Value;
				if (v.Length <= 2) return Empty;
				if (v.Length >= 36 && v.Substring(v.Length - 34, 2) == "00") return new SPContentTypeId(v.Substring(0, v.Length - 34));
				return new SPContentTypeId(v.Substring(0, v.Length - 2));
			}
		}

		internal static SPContentTypeId FindCommonParent(SPContentTypeId a, SPContentTypeId b)
		{
			while (!a.IsParentOf(b)) a = a.Parent;
			return a;
		}

		public override string ToString() { return Value; }
		public override bool Equals(object obj) { return obj is SPContentTypeId && ((SPContentTypeId)obj).Value == Value; }
		public override int GetHashCode() { return Value.GetHashCode(); }
		public int CompareTo(object obj) { return string.CompareOrdinal(Value, ((SPContentTypeId)obj).Value); }
		public static bool operator ==(SPContentTypeId a, SPContentTypeId b) { return a.Value == b.Value; }
		public static bool operator !=(SPContentTypeId a, SPContentTypeId b) { return a.Value != b.Value; }
	}

	public static partial class SPBuiltInContentTypeId
	{
		public static readonly SPContentTypeId System = new SPContentTypeId("0x");
		public static readonly SPContentTypeId Item = new SPContentTypeId("0x01");
		public static readonly SPContentTypeId Document = new SPContentTypeId("0x0101");
		public static readonly SPContentTypeId Event = new SPContentTypeId("0x0102");
		public static readonly SPContentTypeId Task = new SPContentTypeId("0x0108");
		public static readonly SPContentTypeId Contact = new SPContentTypeId("0x0106");
		public static readonly SPContentTypeId Folder = new SPContentTypeId("0x0120");
		public static readonly SPContentTypeId DocumentSet = new SPContentTypeId("0x0120D520");
	}

	/// <summary>A content type: id, name, group, the links to its fields and its XML documents.</summary>
	public partial class SPContentType
	{
		internal SPContentType(SPContentTypeCollection owner, SPContentTypeId id, string name)
		{
			Collection = owner;
			Id = id;
			Name = name;
			FieldLinks = new SPFieldLinkCollection(this);
			XmlDocuments = new SPXmlDocumentCollection();
		}
		public SPContentType(SPContentTypeId contentTypeId, SPContentTypeCollection contentTypes, string name) : this(contentTypes, contentTypeId, name) { }

		internal SPContentTypeCollection Collection { get; set; }
		public SPContentTypeId Id { get; internal set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public string Group { get; set; }
		public bool Hidden { get; set; }
		public bool ReadOnly { get; set; }
		public bool Sealed { get; set; }
		public SPList ParentList { get { return Collection == null ? null : Collection.List; } }
		public SPWeb ParentWeb { get { return Collection == null ? null : Collection.Web; } }
		public SPFieldLinkCollection FieldLinks { get; }
		public SPXmlDocumentCollection XmlDocuments { get; }
		public string NewFormUrl { get; set; }
		public string EditFormUrl { get; set; }
		public string DisplayFormUrl { get; set; }

		/// <summary>The rendering templates of the content type's forms, as its FormTemplates XML document names them, else "ListForm".</summary>
		public string NewFormTemplateName { get { return FormTemplateName("New"); } }
		public string EditFormTemplateName { get { return FormTemplateName("Edit"); } }
		public string DisplayFormTemplateName { get { return FormTemplateName("Display"); } }

		string FormTemplateName(string form)
		{
			var doc = XmlDocuments["http://schemas.microsoft.com/sharepoint/v3/contenttype/forms"];
			var el = doc == null ? null : XElement.Parse(doc).Elements().FirstOrDefault(e => e.Name.LocalName == form);
			return el == null || el.Value.Trim().Length == 0 ? "ListForm" : el.Value.Trim();
		}

		/// <summary>The fields this content type links to (from its list, or else from the web's available fields).</summary>
		public SPFieldCollection Fields
		{
			get
			{
				var source = ParentList != null ? ParentList.Fields.Cast<SPField>() : (ParentWeb != null ? ParentWeb.AvailableFields.Cast<SPField>() : Enumerable.Empty<SPField>());
				var linked = FieldLinks.Cast<SPFieldLink>().Select(l => source.FirstOrDefault(f => f.Id == l.Id) ?? source.FirstOrDefault(f => f.InternalName == l.Name)).Where(f => f != null).ToList();
				return new SPFieldCollection(ParentWeb, ParentList, linked);
			}
		}

		public void Update() { }
		public void Update(bool updateChildren) { }
	}

	public partial class SPXmlDocumentCollection : IEnumerable
	{
		readonly Dictionary<string, string> docs = new Dictionary<string, string>();
		/// <summary>The XML document with this namespace URI, or null.</summary>
		public string this[string namespaceURI] { get { string d; return docs.TryGetValue(namespaceURI, out d) ? d : null; } }
		internal void Add(XElement doc) { docs[doc.Name.NamespaceName] = doc.ToString(); }
		public int Count { get { return docs.Count; } }
		public IEnumerator GetEnumerator() { return docs.Values.ToList().GetEnumerator(); }
	}

	public partial class SPFieldLink
	{
		public SPFieldLink(SPField field) { Id = field.Id; Name = field.InternalName; DisplayName = field.Title; Required = field.Required; Hidden = field.Hidden; }
		internal SPFieldLink(Guid id, string name) { Id = id; Name = name; }
		public Guid Id { get; }
		public string Name { get; }
		public string DisplayName { get; set; }
		public bool Required { get; set; }
		public bool Hidden { get; set; }
		public bool ReadOnly { get; set; }
	}

	public partial class SPFieldLinkCollection : IEnumerable
	{
		readonly SPContentType ct;
		readonly List<SPFieldLink> links = new List<SPFieldLink>();
		internal SPFieldLinkCollection(SPContentType ct) { this.ct = ct; }
		internal List<SPFieldLink> Links { get { return links; } }
		public int Count { get { return links.Count; } }
		public SPFieldLink this[int index] { get { return links[index]; } }
		public SPFieldLink this[Guid id] { get { return links.FirstOrDefault(l => l.Id == id); } }
		/// <summary>The link for the field with this internal name, or null.</summary>
		public SPFieldLink this[string fieldName] { get { return links.FirstOrDefault(l => l.Name == fieldName); } }
		public void Add(SPFieldLink fieldLink) { if (!links.Any(l => l.Id == fieldLink.Id)) links.Add(fieldLink); }
		public void Delete(Guid id) { links.RemoveAll(l => l.Id == id); }
		/// <summary>Puts the named links first, in the given order.</summary>
		public void Reorder(string[] internalNames)
		{
			var first = internalNames.Select(n => links.FirstOrDefault(l => l.Name == n)).Where(l => l != null).ToList();
			var rest = links.Where(l => !first.Contains(l)).ToList();
			links.Clear();
			links.AddRange(first);
			links.AddRange(rest);
		}
		public IEnumerator GetEnumerator() { return links.ToList().GetEnumerator(); }
	}

	/// <summary>The content types of a web or list.</summary>
	public partial class SPContentTypeCollection : IEnumerable
	{
		readonly List<SPContentType> types;
		readonly SPWeb web;
		readonly SPList list;
		internal SPContentTypeCollection(SPWeb web, SPList list) { this.web = web; this.list = list; types = new List<SPContentType>(); }
		internal SPContentTypeCollection(SPWeb web, SPList list, IEnumerable<SPContentType> snapshot) { this.web = web; this.list = list; types = snapshot.ToList(); }

		internal SPWeb Web { get { return list != null ? list.ParentWeb : web; } }
		internal SPList List { get { return list; } }
		public int Count { get { return types.Count; } }
		public SPContentType this[int index] { get { return types[index]; } }
		/// <summary>By name; null when there is none.</summary>
		public SPContentType this[string name] { get { return types.FirstOrDefault(t => t.Name == name); } }
		/// <summary>By exact id; null when there is none.</summary>
		public SPContentType this[SPContentTypeId id] { get { return types.FirstOrDefault(t => t.Id == id); } }

		/// <summary>The id in this collection closest to contentTypeId: itself or its nearest child (a list's copy), else its nearest ancestor, else the one sharing the longest prefix.</summary>
		public SPContentTypeId BestMatch(SPContentTypeId contentTypeId)
		{
			var child = types.Where(t => contentTypeId.IsParentOf(t.Id)).OrderBy(t => t.Id.ToString().Length).FirstOrDefault();
			if (child != null) return child.Id;
			var parent = types.Where(t => t.Id.IsParentOf(contentTypeId)).OrderByDescending(t => t.Id.ToString().Length).FirstOrDefault();
			if (parent != null) return parent.Id;
			var best = types.OrderByDescending(t => SPContentTypeId.FindCommonParent(t.Id, contentTypeId).ToString().Length).FirstOrDefault();
			return best == null ? SPContentTypeId.Empty : best.Id;
		}

		/// <summary>Adds a content type. On a list the list gets a child id of the given type (as SharePoint does) and the type's fields.</summary>
		public SPContentType Add(SPContentType contentType)
		{
			var id = contentType.Id;
			if (list != null)
			{
				id = new SPContentTypeId(contentType.Id + "00" + Guid.NewGuid().ToString("N").ToUpperInvariant());
				foreach (SPField f in contentType.Fields)
					if (!list.Fields.ContainsField(f.InternalName)) list.Fields.AddSchema(new XElement(f.Schema));
			}
			else if (types.Any(t => t.Id == id)) throw new SPException("A duplicate content type \"" + contentType.Name + "\" was found.");
			var added = new SPContentType(this, id, contentType.Name) { Description = contentType.Description, Group = contentType.Group, Hidden = contentType.Hidden };
			foreach (SPFieldLink l in contentType.FieldLinks) added.FieldLinks.Add(l);
			foreach (var key in contentType.XmlDocuments.Cast<string>().ToList()) added.XmlDocuments.Add(XElement.Parse(key));
			types.Add(added);
			if (list != null) list.ContentTypesEnabled = list.ContentTypesEnabled || types.Count > 1;
			return added;
		}

		internal SPContentType AddRaw(SPContentTypeId id, string name)
		{
			var ct = new SPContentType(this, id, name);
			types.Add(ct);
			return ct;
		}

		public void Delete(SPContentTypeId id) { types.RemoveAll(t => t.Id == id); }
		public IEnumerator GetEnumerator() { return types.ToList().GetEnumerator(); }
	}
}
