// Plain in-memory stand-in for SharePoint (not SharePoint): fields (schema-backed), field collections, stored value formats.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.SharePoint.Utilities;

namespace Microsoft.SharePoint
{
	public enum SPFieldType
	{
		Invalid = 0, Integer = 1, Text = 2, Note = 3, DateTime = 4, Counter = 5, Choice = 6, Lookup = 7, Boolean = 8, Number = 9, Currency = 10,
		URL = 11, Computed = 12, Threading = 13, Guid = 14, MultiChoice = 15, GridChoice = 16, Calculated = 17, File = 18, Attachments = 19, User = 20,
		Recurrence = 21, CrossProjectLink = 22, ModStat = 23, Error = 24, ContentTypeId = 25, PageSeparator = 26, ThreadIndex = 27, WorkflowStatus = 28,
		AllDayEvent = 29, WorkflowEventType = 30, MaxItems = 31
	}

	[Flags]
	public enum SPAddFieldOptions { Default = 0, AddToDefaultContentType = 1, AddToNoContentType = 2, AddToAllContentTypes = 4, AddFieldInternalNameHint = 8, AddFieldToDefaultView = 16, AddFieldCheckDisplayName = 32 }

	public enum SPRichTextMode { Compatible = 0, FullHtml = 1, HtmlAsXml = 2, ThemeHtml = 3 }

	public enum SPDateTimeFieldFormatType { DateOnly = 0, DateTime = 1 }

	public static partial class SPBuiltInFieldId
	{
		public static readonly Guid ID = new Guid("1d22ea11-1e32-424e-89ab-9fedbadb6ce1");
		public static readonly Guid Title = new Guid("fa564e0f-0c70-4ab9-b863-0177e6ddd247");
		public static readonly Guid ContentType = new Guid("c042a256-787d-4a6f-8a8a-cf6ab767f12d");
		public static readonly Guid ContentTypeId = new Guid("03e45e84-1992-4d42-9116-26f756012634");
		public static readonly Guid FileLeafRef = new Guid("8553196d-ec8d-4564-9861-3dbe931050c8");
		public static readonly Guid FileRef = new Guid("94f89715-e097-4e8b-ba79-ea02aa8b7adb");
		public static readonly Guid FileDirRef = new Guid("56605df6-8fa1-47e4-a04c-5b384d59609f");
		public static readonly Guid FSObjType = new Guid("30bb605f-5bae-48fe-b4e3-1f81d9772af9");
		public static readonly Guid UniqueId = new Guid("4b7403de-8d94-43e8-9f0f-137a3e298126");
		public static readonly Guid Author = new Guid("1df5e554-ec7e-46a6-901d-d85a3881cb18");
		public static readonly Guid Editor = new Guid("d31655d1-1d5b-4511-95a1-7a09e9b75bf2");
		public static readonly Guid Created = new Guid("8c06beca-0777-48f7-91c7-6da68bc07b69");
		public static readonly Guid Modified = new Guid("28cf69c5-fa48-462a-b5cd-27b6f9d2bd5f");
		public static readonly Guid Attachments = new Guid("67df98f4-9dec-48ff-a553-29bece9c5bf4");
		public static readonly Guid LinkTitle = new Guid("82642ec8-ef9b-478f-acf9-31f7d45fbc31");
	}

	/// <summary>A field, kept as its schema element (Field XML); properties read and write its attributes.</summary>
	public partial class SPField
	{
		internal XElement Schema;
		SPFieldCollection fields;

		public SPField(SPFieldCollection fields, string fieldName)
		{
			this.fields = fields;
			Schema = new XElement("Field", new XAttribute("Name", fieldName), new XAttribute("DisplayName", fieldName), new XAttribute("Type", "Text"));
		}
		public SPField(SPFieldCollection fields, string typeName, string displayName)
		{
			this.fields = fields;
			Schema = new XElement("Field", new XAttribute("Type", typeName), new XAttribute("DisplayName", displayName), new XAttribute("Name", SPFieldCollection.MakeInternalName(displayName)));
		}

		internal void Attach(SPFieldCollection owner) { fields = owner; }

		/// <summary>Reads a schema attribute (null when absent).</summary>
		internal string GetFieldAttributeValue(string attrName) { var a = Schema.Attribute(attrName); return a == null ? null : a.Value; }
		/// <summary>Writes a schema attribute (null removes it).</summary>
		internal void SetFieldAttributeValue(string attrName, string attrValue) { Schema.SetAttributeValue(attrName, attrValue); }

		bool Flag(string name) { return string.Equals(GetFieldAttributeValue(name), "TRUE", StringComparison.OrdinalIgnoreCase); }
		bool? NFlag(string name) { var v = GetFieldAttributeValue(name); return v == null ? (bool?)null : string.Equals(v, "TRUE", StringComparison.OrdinalIgnoreCase); }
		void SetFlag(string name, bool? v) { SetFieldAttributeValue(name, v == null ? null : (v.Value ? "TRUE" : "FALSE")); }

		public SPFieldCollection Fields { get { return fields; } }
		public SPList ParentList { get { return fields == null ? null : fields.List; } }
		public Guid Id
		{
			get { var v = GetFieldAttributeValue("ID"); return string.IsNullOrEmpty(v) ? Guid.Empty : new Guid(v); }
			internal set { SetFieldAttributeValue("ID", value.ToString("B")); }
		}
		public string InternalName { get { return GetFieldAttributeValue("Name"); } }
		public string StaticName { get { return GetFieldAttributeValue("StaticName") ?? InternalName; } set { SetFieldAttributeValue("StaticName", value); } }
		public string Title { get { return GetFieldAttributeValue("DisplayName") ?? InternalName; } set { SetFieldAttributeValue("DisplayName", value); } }
		public string Description { get { return GetFieldAttributeValue("Description") ?? ""; } set { SetFieldAttributeValue("Description", value); } }
		public string Group { get { return GetFieldAttributeValue("Group"); } set { SetFieldAttributeValue("Group", value); } }
		public string TypeAsString { get { return GetFieldAttributeValue("Type"); } }
		/// <summary>
		/// This stub returns the raw Type attribute, such as "Text" or "Note". SharePoint instead
		/// returns the type's display name, such as "Single line of text".
		/// </summary>
		public string TypeDisplayName { get { return TypeAsString; } }
		public string DefaultValue { get { var d = Schema.Element("Default"); return d == null ? null : d.Value; } set { Schema.SetElementValue("Default", value); } }
		public string SchemaXml { get { return Schema.ToString(SaveOptions.DisableFormatting); } set { Schema = XElement.Parse(value); } }
		public string AuthoringInfo { get { return GetFieldAttributeValue("AuthoringInfo") ?? ""; } set { SetFieldAttributeValue("AuthoringInfo", value); } }

		/// <summary>The base type of the field; custom field types report Invalid, as in SharePoint.</summary>
		public SPFieldType Type
		{
			get
			{
				var t = TypeAsString ?? "";
				if (t == "LookupMulti") return SPFieldType.Lookup;
				if (t == "UserMulti") return SPFieldType.User;
				SPFieldType r;
				return Enum.TryParse(t, out r) && Enum.IsDefined(typeof(SPFieldType), r) && !Regex.IsMatch(t, "^\\d") ? r : SPFieldType.Invalid;
			}
			set { SetFieldAttributeValue("Type", value.ToString()); }
		}

		/// <summary>
		/// The setter here always writes the attribute. SharePoint refuses to change Hidden on a
		/// field whose CanToggleHidden is false and throws an SPException.
		/// </summary>
		public bool Hidden { get { return Flag("Hidden"); } set { SetFlag("Hidden", value); } }
		public bool Required { get { return Flag("Required"); } set { SetFlag("Required", value); } }
		public bool ReadOnlyField { get { return Flag("ReadOnly"); } set { SetFlag("ReadOnly", value); } }
		public bool Sealed { get { return Flag("Sealed"); } set { SetFlag("Sealed", value); } }
		public bool? ShowInViewForms { get { return NFlag("ShowInViewForms"); } set { SetFlag("ShowInViewForms", value); } }
		public bool? ShowInEditForm { get { return NFlag("ShowInEditForm"); } set { SetFlag("ShowInEditForm", value); } }
		public bool? ShowInNewForm { get { return NFlag("ShowInNewForm"); } set { SetFlag("ShowInNewForm", value); } }
		public bool? ShowInDisplayForm { get { return NFlag("ShowInDisplayForm"); } set { SetFlag("ShowInDisplayForm", value); } }

		/// <summary>The .NET type of the field's values (what GetFieldValue returns).</summary>
		public virtual Type FieldValueType
		{
			get
			{
				switch (Type)
				{
					case SPFieldType.Integer:
					case SPFieldType.Counter: return typeof(int);
					case SPFieldType.Number:
					case SPFieldType.Currency: return typeof(double);
					case SPFieldType.Boolean:
					case SPFieldType.Attachments:
					case SPFieldType.AllDayEvent: return typeof(bool);
					case SPFieldType.DateTime: return typeof(DateTime);
					case SPFieldType.URL: return typeof(SPFieldUrlValue);
					case SPFieldType.MultiChoice: return typeof(SPFieldMultiChoiceValue);
					case SPFieldType.Guid: return typeof(Guid);
					case SPFieldType.ContentTypeId: return typeof(SPContentTypeId);
					default: return typeof(string);
				}
			}
		}

		public virtual object GetFieldValue(string value)
		{
			if (string.IsNullOrEmpty(value)) return null;
			var t = FieldValueType;
			if (t == typeof(int)) return int.Parse(value, CultureInfo.InvariantCulture);
			if (t == typeof(double)) return double.Parse(value, CultureInfo.InvariantCulture);
			if (t == typeof(bool)) return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
			if (t == typeof(DateTime)) return SPFieldValues.ParseDate(value);
			if (t == typeof(SPFieldUrlValue)) return new SPFieldUrlValue(value);
			if (t == typeof(SPFieldMultiChoiceValue)) return new SPFieldMultiChoiceValue(value);
			return value;
		}

		public virtual string GetFieldValueAsText(object value)
		{
			if (value == null) return "";
			if (value is DateTime) return ((DateTime)value).ToString(CultureInfo.CurrentCulture);
			if (value is bool) return (bool)value ? "Yes" : "No";
			if (value is string && (FieldValueType == typeof(bool))) { var s = (string)value; return s == "1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase) ? "Yes" : "No"; }
			return Convert.ToString(value, CultureInfo.CurrentCulture);
		}

		public virtual string GetFieldValueAsHtml(object value) { return System.Web.HttpUtility.HtmlEncode(GetFieldValueAsText(value)); }
		public virtual string GetFieldValueForEdit(object value) { return GetFieldValueAsText(value); }

		/// <summary>
		/// This body is empty in the stub. Changes made through the properties already live in the
		/// Schema element, so nothing else needs to run. In SharePoint, Update is the call that
		/// saves the field's schema changes to the database.
		/// </summary>
		public virtual void Update() { }
		/// <summary>
		/// The stub ignores pushChangesToLists and just calls Update(). In SharePoint, passing true
		/// also pushes a site column's changes down to the list columns based on it.
		/// </summary>
		public void Update(bool pushChangesToLists) { Update(); }
	}

	public partial class SPFieldMultiLineText : SPField
	{
		public SPFieldMultiLineText(SPFieldCollection fields, string fieldName) : base(fields, fieldName) { }
		public SPFieldMultiLineText(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) { }
		public bool RichText { get { return string.Equals(GetFieldAttributeValue("RichText"), "TRUE", StringComparison.OrdinalIgnoreCase); } set { SetFieldAttributeValue("RichText", value ? "TRUE" : "FALSE"); } }
		public SPRichTextMode RichTextMode
		{
			get { SPRichTextMode m; return Enum.TryParse(GetFieldAttributeValue("RichTextMode") ?? "", out m) ? m : SPRichTextMode.Compatible; }
			set { SetFieldAttributeValue("RichTextMode", value.ToString()); }
		}
		public int NumberOfLines { get { int i; return int.TryParse(GetFieldAttributeValue("NumLines"), out i) ? i : 6; } set { SetFieldAttributeValue("NumLines", value.ToString()); } }
	}

	public partial class SPFieldBoolean : SPField
	{
		public SPFieldBoolean(SPFieldCollection fields, string fieldName) : base(fields, fieldName) { }
		public SPFieldBoolean(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) { }
	}

	public partial class SPFieldDateTime : SPField
	{
		public SPFieldDateTime(SPFieldCollection fields, string fieldName) : base(fields, fieldName) { }
		public SPFieldDateTime(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) { }
		public SPDateTimeFieldFormatType DisplayFormat
		{
			get { return GetFieldAttributeValue("Format") == "DateOnly" ? SPDateTimeFieldFormatType.DateOnly : SPDateTimeFieldFormatType.DateTime; }
			set { SetFieldAttributeValue("Format", value.ToString()); }
		}
	}

	public partial class SPFieldMultiChoice : SPField
	{
		public SPFieldMultiChoice(SPFieldCollection fields, string fieldName) : base(fields, fieldName) { }
		public SPFieldMultiChoice(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) { }
		/// <summary>The CHOICES of the schema.</summary>
		public System.Collections.Specialized.StringCollection Choices
		{
			// Each read builds a new collection from the CHOICES element. Adding to the returned
			// collection never changes the schema, so an Add followed by Update() here leaves the
			// choices as they were. In SharePoint the same pattern does update the field's
			// choices.
			get
			{
				var c = new System.Collections.Specialized.StringCollection();
				var el = Schema.Element("CHOICES");
				if (el != null) foreach (var ch in el.Elements("CHOICE")) c.Add(ch.Value);
				return c;
			}
		}
	}

	public partial class SPFieldChoice : SPFieldMultiChoice
	{
		public SPFieldChoice(SPFieldCollection fields, string fieldName) : base(fields, fieldName) { }
		public SPFieldChoice(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) { }
		public override Type FieldValueType { get { return typeof(string); } }
	}

	public partial class SPFieldCalculated : SPField
	{
		public SPFieldCalculated(SPFieldCollection fields, string fieldName) : base(fields, fieldName) { }
		public SPFieldCalculated(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) { }
		public SPFieldType OutputType
		{
			get { SPFieldType t; return Enum.TryParse(GetFieldAttributeValue("ResultType") ?? "Text", out t) ? t : SPFieldType.Text; }
			set { SetFieldAttributeValue("ResultType", value.ToString()); }
		}
	}

	public partial class SPFieldComputed : SPField
	{
		public SPFieldComputed(SPFieldCollection fields, string fieldName) : base(fields, fieldName) { }
		public SPFieldComputed(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) { }
		public bool EnableLookup { get { return string.Equals(GetFieldAttributeValue("EnableLookup"), "TRUE", StringComparison.OrdinalIgnoreCase); } set { SetFieldAttributeValue("EnableLookup", value ? "TRUE" : "FALSE"); } }
	}

	/// <summary>A lookup field: List (list id), WebId, ShowField, Mult in the schema; values "id;#text".</summary>
	public partial class SPFieldLookup : SPField
	{
		public SPFieldLookup(SPFieldCollection fields, string fieldName) : base(fields, fieldName) { }
		public SPFieldLookup(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) { }

		/// <summary>The lookup list's id ("{guid}"); a list url in the schema (as feature files write it) is resolved in the field's web.</summary>
		public string LookupList
		{
			get
			{
				var v = GetFieldAttributeValue("List");
				Guid g;
				if (string.IsNullOrEmpty(v) || Guid.TryParse(v, out g) || Fields == null || Fields.Web == null) return v;
				var web = Fields.Web;
				try { v = web.GetList(SPUrlUtilityCore.Combine(web.ServerRelativeUrl, v)).ID.ToString("B"); SetFieldAttributeValue("List", v); }
				catch (System.IO.FileNotFoundException) { }
				return v;
			}
			set { SetFieldAttributeValue("List", value); }
		}
		public Guid LookupWebId
		{
			get { var v = GetFieldAttributeValue("WebId"); Guid g; return Guid.TryParse(v ?? "", out g) ? g : (Fields != null && Fields.Web != null ? Fields.Web.ID : Guid.Empty); }
			set { SetFieldAttributeValue("WebId", value.ToString()); }
		}
		public string LookupField { get { return GetFieldAttributeValue("ShowField") ?? "Title"; } set { SetFieldAttributeValue("ShowField", value); } }

		/// <summary>Setting it rewrites Type between Lookup and LookupMulti (User/UserMulti), as SharePoint does.</summary>
		public virtual bool AllowMultipleValues
		{
			get { return string.Equals(GetFieldAttributeValue("Mult"), "TRUE", StringComparison.OrdinalIgnoreCase); }
			set
			{
				SetFieldAttributeValue("Mult", value ? "TRUE" : "FALSE");
				var t = TypeAsString;
				if (value && (t == "Lookup" || t == "User")) SetFieldAttributeValue("Type", t + "Multi");
				if (!value && (t == "LookupMulti" || t == "UserMulti")) SetFieldAttributeValue("Type", t.Substring(0, t.Length - 5));
			}
		}

		public override Type FieldValueType { get { return AllowMultipleValues ? typeof(SPFieldLookupValueCollection) : typeof(SPFieldLookupValue); } }

		public override object GetFieldValue(string value)
		{
			if (string.IsNullOrEmpty(value)) return null;
			if (AllowMultipleValues) return new SPFieldLookupValueCollection(value);
			return new SPFieldLookupValue(value);
		}

		public override string GetFieldValueAsText(object value)
		{
			if (value == null) return "";
			if (AllowMultipleValues) return string.Join("; ", new SPFieldLookupValueCollection(Convert.ToString(value)).Select(v => v.LookupValue));
			return new SPFieldLookupValue(Convert.ToString(value)).LookupValue ?? "";
		}

		/// <summary>The encoded text of a single value; multiple values have no base HTML (field types render their own links).</summary>
		public override string GetFieldValueAsHtml(object value)
		{
			return AllowMultipleValues ? "" : base.GetFieldValueAsHtml(value);
		}
	}

	public partial class SPFieldUser : SPFieldLookup
	{
		public SPFieldUser(SPFieldCollection fields, string fieldName) : base(fields, fieldName) { }
		public SPFieldUser(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) { }
		public override Type FieldValueType { get { return AllowMultipleValues ? typeof(SPFieldUserValueCollection) : typeof(SPFieldUserValue); } }
		public override object GetFieldValue(string value)
		{
			if (string.IsNullOrEmpty(value)) return null;
			var web = Fields == null ? null : Fields.Web;
			if (AllowMultipleValues) return new SPFieldUserValueCollection(web, value);
			return new SPFieldUserValue(web, value);
		}
	}

	/// <summary>The fields of a web or list.</summary>
	public partial class SPFieldCollection : IEnumerable
	{
		readonly List<SPField> fields;
		readonly SPWeb web;
		readonly SPList list;

		internal SPFieldCollection(SPWeb web, SPList list) { this.web = web; this.list = list; fields = new List<SPField>(); }
		internal SPFieldCollection(SPWeb web, SPList list, IEnumerable<SPField> snapshot) { this.web = web; this.list = list; fields = snapshot.ToList(); }

		public SPWeb Web { get { return list != null ? list.ParentWeb : web; } }
		public SPList List { get { return list; } }
		public int Count { get { return fields.Count; } }

		public SPField this[int index] { get { return fields[index]; } }
		public SPField this[Guid id]
		{
			get
			{
				var f = fields.FirstOrDefault(x => x.Id == id);
				if (f == null) throw new ArgumentException("Value does not fall within the expected range.");
				return f;
			}
		}
		/// <summary>By display name, as SharePoint's indexer (then by internal name).</summary>
		public SPField this[string strDisplayName]
		{
			get
			{
				var f = fields.FirstOrDefault(x => x.Title == strDisplayName) ?? fields.FirstOrDefault(x => x.InternalName == strDisplayName);
				if (f == null) throw new ArgumentException("Value does not fall within the expected range.");
				return f;
			}
		}

		public SPField GetFieldByInternalName(string strName)
		{
			var f = fields.FirstOrDefault(x => x.InternalName == strName);
			if (f == null) throw new ArgumentException("Value does not fall within the expected range.");
			return f;
		}
		public SPField GetField(string strName)
		{
			var f = Find(strName);
			if (f == null) throw new ArgumentException("Value does not fall within the expected range.");
			return f;
		}
		public bool ContainsField(string strName) { return Find(strName) != null; }
		public bool Contains(Guid id) { return fields.Any(x => x.Id == id); }
		internal SPField Find(string name)
		{
			return fields.FirstOrDefault(x => x.InternalName == name) ?? fields.FirstOrDefault(x => x.Title == name)
				?? fields.FirstOrDefault(x => x.StaticName == name) ?? fields.FirstOrDefault(x => string.Equals(x.InternalName, name, StringComparison.OrdinalIgnoreCase));
		}
		/// <summary>The field an item indexer names (internal, display or static name); ArgumentException when there is none.</summary>
		internal SPField ForItem(string name)
		{
			var f = Find(name);
			if (f == null) throw new ArgumentException("Column '" + name + "' does not exist. It may have been deleted by another user.");
			return f;
		}

		internal static string MakeInternalName(string displayName)
		{
			var name = Regex.Replace(displayName ?? "", "[^A-Za-z0-9_]", m => m.Value == " " ? "_x0020_" : string.Format("_x{0:x4}_", (int)m.Value[0]));
			return name.Length > 32 ? name.Substring(0, 32) : name;
		}

		string UniqueName(string name)
		{
			var n = name; var i = 0;
			while (fields.Any(x => x.InternalName == n)) n = name + (++i);
			return n;
		}

		/// <summary>Adds a field; returns its internal name.</summary>
		public string Add(string strDisplayName, SPFieldType type, bool bRequired)
		{
			var xml = new XElement("Field", new XAttribute("Type", type.ToString()), new XAttribute("DisplayName", strDisplayName), new XAttribute("Name", MakeInternalName(strDisplayName)));
			if (bRequired) xml.SetAttributeValue("Required", "TRUE");
			return AddFieldAsXml(xml.ToString());
		}
		public string Add(SPField field)
		{
			var xml = new XElement(field.Schema);
			if (xml.Attribute("Name") == null) xml.SetAttributeValue("Name", MakeInternalName(field.Title));
			return AddFieldAsXml(xml.ToString(), false, SPAddFieldOptions.AddFieldInternalNameHint);
		}
		public string AddLookup(string displayName, Guid lookupListId, bool bRequired) { return AddLookup(displayName, lookupListId, Web.ID, bRequired); }
		public string AddLookup(string displayName, Guid lookupListId, Guid lookupWebId, bool bRequired)
		{
			var xml = new XElement("Field", new XAttribute("Type", "Lookup"), new XAttribute("DisplayName", displayName), new XAttribute("Name", MakeInternalName(displayName)),
				new XAttribute("List", lookupListId.ToString("B")), new XAttribute("WebId", lookupWebId.ToString()), new XAttribute("ShowField", "Title"));
			if (bRequired) xml.SetAttributeValue("Required", "TRUE");
			return AddFieldAsXml(xml.ToString());
		}
		public string AddFieldAsXml(string strXml) { return AddFieldAsXml(strXml, false, SPAddFieldOptions.Default); }

		/// <summary>Adds a field from its schema; the class registered for the schema's Type (base or custom field type) is created.</summary>
		public string AddFieldAsXml(string strXml, bool addToDefaultView, SPAddFieldOptions op)
		{
			var xml = XElement.Parse(strXml);
			var name = (string)xml.Attribute("Name") ?? (string)xml.Attribute("StaticName") ?? MakeInternalName((string)xml.Attribute("DisplayName"));
			var existing = xml.Attribute("ID") == null ? null : fields.FirstOrDefault(x => x.Id == new Guid((string)xml.Attribute("ID")));
			if (existing != null) throw new SPException("A duplicate field name \"" + existing.InternalName + "\" was found.");
			name = UniqueName(name);
			xml.SetAttributeValue("Name", name);
			if (xml.Attribute("StaticName") == null) xml.SetAttributeValue("StaticName", name);
			if (xml.Attribute("DisplayName") == null) xml.SetAttributeValue("DisplayName", name);
			if (xml.Attribute("ID") == null) xml.SetAttributeValue("ID", Guid.NewGuid().ToString("B"));
			if (((string)xml.Attribute("Type") == "Lookup" || (string)xml.Attribute("Type") == "LookupMulti") && xml.Attribute("WebId") == null && Web != null)
				xml.SetAttributeValue("WebId", Web.ID.ToString());
			var field = Create(xml);
			fields.Add(field);
			if (list != null && (op & SPAddFieldOptions.AddToNoContentType) == 0)
			{
				var targets = (op & SPAddFieldOptions.AddToAllContentTypes) != 0 ? list.ContentTypes.Cast<SPContentType>() : list.ContentTypes.Cast<SPContentType>().Take(1);
				foreach (var ct in targets.ToList()) if (!SPBuiltInContentTypeId.Folder.IsParentOf(ct.Id) || (op & SPAddFieldOptions.AddToAllContentTypes) != 0) ct.FieldLinks.Add(new SPFieldLink(field));
			}
			if (addToDefaultView && list != null && list.DefaultView != null) list.DefaultView.ViewFields.Add(field.InternalName);
			return field.InternalName;
		}

		/// <summary>Adds a field object that already holds its schema (used by the schema readers).</summary>
		internal SPField AddSchema(XElement xml)
		{
			var field = Create(xml);
			fields.Add(field);
			return field;
		}

		internal SPField Create(XElement xml)
		{
			var type = (string)xml.Attribute("Type") ?? "Text";
			var display = (string)xml.Attribute("DisplayName") ?? (string)xml.Attribute("Name");
			SPField f;
			switch (type)
			{
				case "Lookup": case "LookupMulti": f = new SPFieldLookup(this, type, display); break;
				case "User": case "UserMulti": f = new SPFieldUser(this, type, display); break;
				case "Note": f = new SPFieldMultiLineText(this, type, display); break;
				case "Boolean": f = new SPFieldBoolean(this, type, display); break;
				case "DateTime": f = new SPFieldDateTime(this, type, display); break;
				case "Choice": f = new SPFieldChoice(this, type, display); break;
				case "MultiChoice": f = new SPFieldMultiChoice(this, type, display); break;
				case "Calculated": f = new SPFieldCalculated(this, type, display); break;
				case "Computed": f = new SPFieldComputed(this, type, display); break;
				default: f = SPDefinitions.CreateCustomField(this, type, display) ?? new SPField(this, type, display); break;
			}
			f.Schema = xml;
			return f;
		}

		internal void AddField(SPField field) { field.Attach(this); fields.Add(field); }

		public IEnumerator GetEnumerator() { return fields.ToList().GetEnumerator(); }
	}

	#region values

	/// <summary>A lookup value, stored as "id;#text".</summary>
	public partial class SPFieldLookupValue
	{
		public SPFieldLookupValue() { }
		public SPFieldLookupValue(int lookupId, string lookupValue) { LookupId = lookupId; LookupValue = lookupValue; }
		/// <summary>Parses "id;#text"; null or "" gives id 0; anything else throws ArgumentException.</summary>
		public SPFieldLookupValue(string fieldValue)
		{
			if (string.IsNullOrEmpty(fieldValue)) return;
			var i = fieldValue.IndexOf(";#", StringComparison.Ordinal);
			int id;
			if (i < 0)
			{
				if (!int.TryParse(fieldValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out id)) throw new ArgumentException("Invalid lookup value: " + fieldValue);
				LookupId = id;
				return;
			}
			if (!int.TryParse(fieldValue.Substring(0, i), NumberStyles.Integer, CultureInfo.InvariantCulture, out id)) throw new ArgumentException("Invalid lookup value: " + fieldValue);
			LookupId = id;
			LookupValue = fieldValue.Substring(i + 2).Replace(";;", ";");
		}
		public int LookupId { get; protected set; }
		public string LookupValue { get; protected set; }
		public override string ToString() { return LookupId == 0 && string.IsNullOrEmpty(LookupValue) ? "" : LookupId + ";#" + (LookupValue ?? "").Replace(";", ";;"); }
	}

	/// <summary>Multiple lookup values, stored as "1;#A;#2;#B".</summary>
	public partial class SPFieldLookupValueCollection : List<SPFieldLookupValue>
	{
		public SPFieldLookupValueCollection() { }
		public SPFieldLookupValueCollection(string fieldValue)
		{
			foreach (var pair in SPFieldValues.SplitPairs(fieldValue)) Add(new SPFieldLookupValue(pair.Item1, pair.Item2));
		}
		public override string ToString() { return string.Join(";#", this.Select(v => v.LookupId + ";#" + (v.LookupValue ?? "").Replace(";", ";;"))); }
	}

	public partial class SPFieldUserValue : SPFieldLookupValue
	{
		readonly SPWeb web;
		public SPFieldUserValue(SPWeb web, string fieldValue) : base(fieldValue) { this.web = web; }
		public SPFieldUserValue(SPWeb web, int lookupId, string lookupValue) : base(lookupId, lookupValue) { this.web = web; }
		/// <summary>The site user with this id, or null (e.g. for a group).</summary>
		public SPUser User
		{
			get
			{
				if (web == null || LookupId <= 0) return null;
				return web.Site.S.Users.FirstOrDefault(u => u.ID == LookupId);
			}
		}
	}

	public partial class SPFieldUserValueCollection : List<SPFieldUserValue>
	{
		public SPFieldUserValueCollection() { }
		public SPFieldUserValueCollection(SPWeb web, string fieldValue)
		{
			foreach (var pair in SPFieldValues.SplitPairs(fieldValue)) Add(new SPFieldUserValue(web, pair.Item1, pair.Item2));
		}
		public override string ToString() { return string.Join(";#", this.Select(v => v.LookupId + ";#" + (v.LookupValue ?? "").Replace(";", ";;"))); }
	}

	/// <summary>A URL value, stored as "url, description".</summary>
	public partial class SPFieldUrlValue
	{
		public SPFieldUrlValue() { }
		public SPFieldUrlValue(string fieldValue)
		{
			if (string.IsNullOrEmpty(fieldValue)) return;
			var i = fieldValue.IndexOf(", ", StringComparison.Ordinal);
			if (i < 0) { Url = fieldValue; Description = fieldValue; return; }
			Url = fieldValue.Substring(0, i).Replace(",,", ",");
			Description = fieldValue.Substring(i + 2);
		}
		public string Url { get; set; }
		public string Description { get; set; }
		public override string ToString() { return Url == null ? "" : Url.Replace(",", ",,") + ", " + Description; }
	}

	/// <summary>Multiple choice values, stored as ";#a;#b;#".</summary>
	public partial class SPFieldMultiChoiceValue
	{
		readonly List<string> values = new List<string>();
		public SPFieldMultiChoiceValue() { }
		public SPFieldMultiChoiceValue(string fieldValue)
		{
			if (!string.IsNullOrEmpty(fieldValue)) values.AddRange(fieldValue.Split(new[] { ";#" }, StringSplitOptions.RemoveEmptyEntries));
		}
		public int Count { get { return values.Count; } }
		public string this[int index] { get { return values[index]; } }
		public void Add(string value) { values.Add(value); }
		public override string ToString() { return values.Count == 0 ? "" : ";#" + string.Join(";#", values) + ";#"; }
	}

	/// <summary>How item values are stored and read (the formats SharePoint keeps).</summary>
	internal static class SPFieldValues
	{
		internal static IEnumerable<Tuple<int, string>> SplitPairs(string value)
		{
			if (string.IsNullOrEmpty(value)) yield break;
			var parts = Regex.Split(value.Replace(";;", "\u0001"), ";#");
			for (int i = 0; i + 1 < parts.Length; i += 2)
			{
				int id;
				if (!int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out id)) throw new ArgumentException("Invalid lookup value: " + value);
				yield return Tuple.Create(id, parts[i + 1].Replace("\u0001", ";"));
			}
			if (parts.Length % 2 == 1 && parts.Length > 1 && parts[parts.Length - 1] != "") throw new ArgumentException("Invalid lookup value: " + value);
			if (parts.Length == 1)
			{
				int id;
				if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out id)) throw new ArgumentException("Invalid lookup value: " + value);
				yield return Tuple.Create(id, (string)null);
			}
		}

		internal static DateTime ParseDate(string value)
		{
			if (Regex.IsMatch(value, "^\\d{4}-\\d{2}-\\d{2}T\\d{2}:\\d{2}:\\d{2}Z?$")) return SPUtility.CreateDateTimeFromISO8601DateTimeString(value);
			return DateTime.Parse(value, CultureInfo.InvariantCulture);
		}

		/// <summary>The text form used in event AfterProperties (dates as ISO 8601; a cleared value is "").</summary>
		internal static string ToPropertyString(object value)
		{
			if (value == null) return "";
			if (value is DateTime) return SPUtility.CreateISO8601DateTimeFromSystemDateTime((DateTime)value);
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		internal static object Read(SPField f, Dictionary<string, object> values, SPListItem item)
		{
			var name = f.InternalName;
			switch (name)
			{
				case "ContentType": var ct = item.ContentType; return ct == null ? null : ct.Name;
				case "FileRef": return item.FileRef;
				case "LinkTitle": case "LinkTitleNoMenu": name = "Title"; break;
				case "LinkFilename": name = "FileLeafRef"; break;
			}
			object v;
			return values.TryGetValue(name, out v) ? v : null;
		}

		internal static void Write(SPField f, Dictionary<string, object> values, object value, SPListItem item)
		{
			var name = f.InternalName;
			if (name == "ContentType")
			{
				var ct = item.List.ContentTypes.Cast<SPContentType>().FirstOrDefault(c => c.Name == Convert.ToString(value));
				if (ct == null) return;
				name = "ContentTypeId";
				value = ct.Id;
			}
			if (!item.Assigned.Contains(name)) item.Assigned.Add(name);
			values[name] = Normalize(f, value, item.List.ParentWeb);
		}

		/// <summary>Turns a value given to an item into the stored form of the field's type.</summary>
		internal static object Normalize(SPField f, object value, SPWeb web)
		{
			if (value == null) return null;
			if (value is string && (string)value == "" && !(f.Type == SPFieldType.Text || f.Type == SPFieldType.Note)) return null;
			if (f is SPFieldLookup)
			{
				if (value is SPPrincipal) { var p = (SPPrincipal)value; return p.ID + ";#" + p.Name; }
				if (value is int) return LookupText((SPFieldLookup)f, (int)value, web);
				var s = Convert.ToString(value, CultureInfo.InvariantCulture);
				int id;
				if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out id)) return LookupText((SPFieldLookup)f, id, web);
				return s == "" ? null : s;
			}
			switch (f.Type)
			{
				case SPFieldType.Boolean:
				case SPFieldType.AllDayEvent:
				case SPFieldType.Attachments:
					if (value is bool) return value;
					var b = Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
					return b == "1" || b == "-1" || string.Equals(b, "true", StringComparison.OrdinalIgnoreCase) || string.Equals(b, "yes", StringComparison.OrdinalIgnoreCase);
				case SPFieldType.DateTime:
					if (value is DateTime) return value;
					return ParseDate(Convert.ToString(value, CultureInfo.InvariantCulture));
				case SPFieldType.Integer:
				case SPFieldType.Counter:
					return Convert.ToInt32(value, CultureInfo.InvariantCulture);
				case SPFieldType.Number:
				case SPFieldType.Currency:
					return Convert.ToDouble(value, CultureInfo.InvariantCulture);
				case SPFieldType.ContentTypeId:
					return value is SPContentTypeId ? value : new SPContentTypeId(Convert.ToString(value));
				case SPFieldType.Guid:
					return value is Guid ? value : new Guid(Convert.ToString(value));
				case SPFieldType.Text:
				case SPFieldType.Note:
				case SPFieldType.Choice:
				case SPFieldType.URL:
				case SPFieldType.MultiChoice:
					return Convert.ToString(value, CultureInfo.InvariantCulture);
				default:
					return value is string || value.GetType().IsPrimitive || value is DateTime ? value : Convert.ToString(value, CultureInfo.InvariantCulture);
			}
		}

		static string LookupText(SPFieldLookup f, int id, SPWeb web)
		{
			if (id <= 0) return null;
			string text = null;
			try
			{
				if (f is SPFieldUser) text = web.Site.S.Users.Where(u => u.ID == id).Select(u => u.Name).FirstOrDefault() ?? web.Site.S.Groups.Where(g => g.ID == id).Select(g => g.Name).FirstOrDefault();
				else
				{
					Guid listId;
					if (Guid.TryParse(f.LookupList ?? "", out listId))
					{
						var lookupWeb = f.LookupWebId == Guid.Empty || f.LookupWebId == web.ID ? web : web.Site.OpenWeb(f.LookupWebId);
						var target = lookupWeb.Lists[listId];
						text = Convert.ToString(target.GetItemById(id)[f.LookupField], CultureInfo.InvariantCulture);
					}
				}
			}
			catch (ArgumentException) { }
			catch (SPException) { }
			return id + ";#" + (text ?? "").Replace(";", ";;");
		}
	}

	#endregion
}
