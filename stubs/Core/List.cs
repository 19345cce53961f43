// Plain in-memory stand-in for SharePoint (not SharePoint): lists, items, folders, files, views, forms, queries.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;

namespace Microsoft.SharePoint
{
	/// <summary>
	/// Keeps lists, items, folders, files, views and forms in memory. Each SPList holds its items
	/// as dictionaries in Rows, and GetItems runs a query's CAML through SPCaml over those rows.
	/// Every SPListItem works on a case-insensitive copy of its row in Values, and its indexer
	/// reads and writes through SPFieldValues. Update and SystemUpdate hand the item to SPItemStore
	/// to be stored, so an item from SPListItemCollection.Add has no row until then. Folders and
	/// files are wrappers over items, built anew on each access, and view and form urls are
	/// computed from the list's root folder.
	/// </summary>
	public enum SPListTemplateType
	{
		InvalidType = -1, NoListTemplate = 0, GenericList = 100, DocumentLibrary = 101, Survey = 102, Links = 103, Announcements = 104,
		Contacts = 105, Events = 106, Tasks = 107, DiscussionBoard = 108, PictureLibrary = 109, XMLForm = 115, GanttTasks = 150, IssueTracking = 1100
	}

	public enum SPFileSystemObjectType { Invalid = -1, File = 0, Folder = 1, Web = 2 }

	public enum SPViewScope { Default = 0, Recursive = 1, RecursiveAll = 2, FilesOnly = 3 }

	public enum PAGETYPE
	{
		PAGE_INVALID = -1, PAGE_DEFAULTVIEW = 0, PAGE_NORMALVIEW = 1, PAGE_DIALOGVIEW = 2, PAGE_VIEW = 3, PAGE_DISPLAYFORM = 4, PAGE_DISPLAYFORMDIALOG = 5,
		PAGE_EDITFORM = 6, PAGE_EDITFORMDIALOG = 7, PAGE_NEWFORM = 8, PAGE_NEWFORMDIALOG = 9, PAGE_SOLUTIONFORM = 10, PAGE_MAXITEMS = 11
	}

	/// <summary>A list: its schema (fields, content types, views, receivers) and its stored rows.</summary>
	public partial class SPList
	{
		internal readonly List<Dictionary<string, object>> Rows = new List<Dictionary<string, object>>();
		internal int NextId = 1;
		readonly SPWeb web;

		internal SPList(SPWeb web, string title, string description, string url, int templateType)
		{
			this.web = web;
			ID = Guid.NewGuid();
			Title = title;
			Description = description;
			BaseTemplate = (SPListTemplateType)templateType;
			var leaf = url.Trim('/');
			if (!IsLibrary && !leaf.StartsWith("Lists/", StringComparison.OrdinalIgnoreCase)) leaf = "Lists/" + leaf;
			RootFolder = new SPFolder(this, SPUrlUtilityCore.Combine(web.ServerRelativeUrl, leaf), null);
			Fields = new SPFieldCollection(web, this);
			ContentTypes = new SPContentTypeCollection(web, this);
			Views = new SPViewCollection(this);
			Forms = new SPFormCollection(this);
			EventReceivers = new SPEventReceiverDefinitionCollection(this);
			RoleAssignments = new SPRoleAssignmentCollection();
			SPBaseSchema.InitList(this);
		}

		public Guid ID { get; }
		public string Title { get; set; }
		public string Description { get; set; }
		public SPListTemplateType BaseTemplate { get; }
		public SPWeb ParentWeb { get { return web; } }
		public SPListCollection Lists { get { return web.Lists; } }
		public SPFolder RootFolder { get; }
		public SPFieldCollection Fields { get; }
		public SPContentTypeCollection ContentTypes { get; }
		public SPViewCollection Views { get; }
		public SPFormCollection Forms { get; }
		public SPEventReceiverDefinitionCollection EventReceivers { get; }
		public SPRoleAssignmentCollection RoleAssignments { get; private set; }
		bool HasUniqueRoleAssignments;
		public bool Hidden { get; set; }
		public bool OnQuickLaunch { get; set; }
		public bool ContentTypesEnabled { get; set; }
		public string EmailAlias { get; set; }

		public SPView DefaultView { get { return Views.Cast<SPView>().FirstOrDefault(v => v.DefaultView) ?? Views.Cast<SPView>().FirstOrDefault(); } }
		public string DefaultViewUrl { get { var v = DefaultView; return v == null ? RootFolder.ServerRelativeUrl : v.ServerRelativeUrl; } }
		public string DefaultDisplayFormUrl { get { return Forms[PAGETYPE.PAGE_DISPLAYFORM].ServerRelativeUrl; } }
		public string DefaultEditFormUrl { get { return Forms[PAGETYPE.PAGE_EDITFORM].ServerRelativeUrl; } }
		public string DefaultNewFormUrl { get { return Forms[PAGETYPE.PAGE_NEWFORM].ServerRelativeUrl; } }

		/// <summary>All items (not folders) of every folder, as SharePoint's Items does.</summary>
		public SPListItemCollection Items { get { return GetItems(new SPQuery { ViewAttributes = "Scope=\"Recursive\"" }); } }

		public SPListItem GetItemById(int id)
		{
			var row = Rows.FirstOrDefault(r => (int)r["ID"] == id);
			if (row == null) throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
			return new SPListItem(this, row);
		}
		public SPListItem GetItemByUniqueId(Guid uniqueId)
		{
			var row = Rows.FirstOrDefault(r => (Guid)r["UniqueId"] == uniqueId);
			if (row == null) throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
			return new SPListItem(this, row);
		}

		/// <summary>Evaluates the query's CAML (Where, OrderBy, RowLimit, scope, folder) over the stored rows.</summary>
		public SPListItemCollection GetItems(SPQuery query)
		{
			return new SPListItemCollection(this, SPCaml.Run(this, query).Select(r => new SPListItem(this, r)).ToList());
		}

		public void BreakRoleInheritance(bool copyRoleAssignments)
		{
			if (HasUniqueRoleAssignments) return;
			HasUniqueRoleAssignments = true;
			if (copyRoleAssignments) foreach (SPRoleAssignment a in web.RoleAssignments) RoleAssignments.Add(a);
		}
		internal SPRoleAssignmentCollection UniqueRoles { get { return HasUniqueRoleAssignments ? RoleAssignments : null; } }

		/// <summary>
		/// Both overloads are empty here, and the migration flag is ignored, since property changes
		/// already live in memory; in SharePoint, SPList.Update saves changes to the list's
		/// properties to the content database.
		/// </summary>
		public void Update() { }
		public void Update(bool bFromMigration) { }

		internal SPFolder FindFolder(string serverRelativeUrl)
		{
			if (string.Equals(serverRelativeUrl, RootFolder.ServerRelativeUrl, StringComparison.OrdinalIgnoreCase)) return RootFolder;
			var row = Rows.FirstOrDefault(r => Convert.ToInt32(r["FSObjType"]) == 1 && string.Equals(SPListItem.FileRefOf(r), serverRelativeUrl, StringComparison.OrdinalIgnoreCase));
			return row == null ? null : new SPListItem(this, row).Folder;
		}
		internal SPListItem FindItemByUrl(string serverRelativeUrl)
		{
			var row = Rows.FirstOrDefault(r => string.Equals(SPListItem.FileRefOf(r), serverRelativeUrl, StringComparison.OrdinalIgnoreCase));
			return row == null ? null : new SPListItem(this, row);
		}
		internal bool IsLibrary { get { return BaseTemplate == SPListTemplateType.DocumentLibrary || BaseTemplate == SPListTemplateType.PictureLibrary || BaseTemplate == SPListTemplateType.XMLForm; } }
	}

	public abstract partial class SPItem
	{
		public abstract int ID { get; }
		public abstract object this[string fieldName] { get; set; }
		public abstract void Update();
	}

	/// <summary>A list item: a copy of its stored row; Update writes it back (running the list's event receivers).</summary>
	public partial class SPListItem : SPItem
	{
		internal readonly SPList List;
		internal Dictionary<string, object> Values;
		internal Dictionary<string, object> Row;
		internal readonly List<string> Assigned = new List<string>();

		internal SPListItem(SPList list, Dictionary<string, object> row)
		{
			List = list;
			Row = row;
			Values = new Dictionary<string, object>(row, StringComparer.OrdinalIgnoreCase);
		}

		internal static string FileRefOf(Dictionary<string, object> row)
		{
			return SPUrlUtilityCore.Combine((string)row["FileDirRef"], Convert.ToString(row["FileLeafRef"]));
		}

		public override int ID { get { return Values.TryGetValue("ID", out var v) && v != null ? (int)v : 0; } }
		public Guid UniqueId { get { return (Guid)Values["UniqueId"]; } }
		public string Title { get { return Convert.ToString(this["Title"]); } }
		public string Name { get { return Convert.ToString(Values["FileLeafRef"]); } }
		public string DisplayName { get { return List.IsLibrary && FileSystemObjectType == SPFileSystemObjectType.File ? System.IO.Path.GetFileNameWithoutExtension(Name) : (FileSystemObjectType == SPFileSystemObjectType.Folder ? Name : Title); } }
		public SPList ParentList { get { return List; } }
		public SPWeb Web { get { return List.ParentWeb; } }
		public SPFieldCollection Fields { get { return List.Fields; } }
		public SPFileSystemObjectType FileSystemObjectType { get { return Convert.ToInt32(Values["FSObjType"]) == 1 ? SPFileSystemObjectType.Folder : SPFileSystemObjectType.File; } }
		internal string FileRef { get { return FileRefOf(Values); } }
		/// <summary>Web-relative url of the item (folder path, file path, or "ID_.000" for list items).</summary>
		public string Url { get { var web = List.ParentWeb.ServerRelativeUrl.TrimEnd('/'); return FileRef.Substring(web.Length).TrimStart('/'); } }

		public SPContentTypeId ContentTypeId
		{
			get { return Values.TryGetValue("ContentTypeId", out var v) && v != null ? (SPContentTypeId)v : SPContentTypeId.Empty; }
		}
		public SPContentType ContentType { get { var id = ContentTypeId; return List.ContentTypes.Cast<SPContentType>().FirstOrDefault(c => c.Id == id); } }

		public SPFolder Folder { get { return FileSystemObjectType == SPFileSystemObjectType.Folder ? new SPFolder(List, FileRef, this) : null; } }
		public SPFile File { get { return List.IsLibrary && FileSystemObjectType == SPFileSystemObjectType.File ? new SPFile(this) : null; } }

		public SPRoleAssignmentCollection RoleAssignments { get; } = new SPRoleAssignmentCollection();
		bool HasUniqueRoleAssignments;
		public void BreakRoleInheritance(bool copyRoleAssignments)
		{
			if (HasUniqueRoleAssignments) return;
			HasUniqueRoleAssignments = true;
			if (copyRoleAssignments) foreach (SPRoleAssignment a in List.UniqueRoles ?? List.ParentWeb.RoleAssignments) RoleAssignments.Add(a);
		}

		public override object this[string fieldName]
		{
			get
			{
				var f = List.Fields.ForItem(fieldName);
				return SPFieldValues.Read(f, Values, this);
			}
			set
			{
				var f = List.Fields.ForItem(fieldName);
				SPFieldValues.Write(f, Values, value, this);
			}
		}
		public object this[Guid fieldId]
		{
			get { return this[List.Fields[fieldId].InternalName]; }
			set { this[List.Fields[fieldId].InternalName] = value; }
		}
		public object this[int index]
		{
			get { return this[List.Fields[index].InternalName]; }
			set { this[List.Fields[index].InternalName] = value; }
		}

		public override void Update() { SPItemStore.Save(this, true); }
		public void SystemUpdate() { SPItemStore.Save(this, false); }
		/// <summary>
		/// The incrementListItemVersion argument is ignored in this stub, which saves just as
		/// SystemUpdate() does; in SharePoint it decides whether the item's version number is
		/// raised.
		/// </summary>
		public void SystemUpdate(bool incrementListItemVersion) { SPItemStore.Save(this, false); }
		public void Delete() { SPItemStore.Delete(this); }
		/// <summary>
		/// Deletes the item outright and returns a fresh Guid that names nothing, unlike
		/// SharePoint, which moves the item to the recycle bin and returns the id of the new
		/// recycle bin item.
		/// </summary>
		public Guid Recycle() { SPItemStore.Delete(this); return Guid.NewGuid(); }
	}

	public partial class SPListItemCollection : IEnumerable
	{
		readonly SPList list;
		readonly List<SPListItem> items;
		internal SPListItemCollection(SPList list, List<SPListItem> items) { this.list = list; this.items = items; }

		public SPList List { get { return list; } }
		public int Count { get { return items.Count; } }
		public SPListItem this[int index] { get { return items[index]; } }
		public SPListItem GetItemById(int id) { return items.FirstOrDefault(i => i.ID == id) ?? list.GetItemById(id); }

		public SPListItem Add() { return Add(list.RootFolder.ServerRelativeUrl, SPFileSystemObjectType.File, null); }
		public SPListItem Add(string folderUrl, SPFileSystemObjectType underlyingObjectType) { return Add(folderUrl, underlyingObjectType, null); }
		/// <summary>A new item in the folder (server-relative url); it is stored when Update is called.</summary>
		public SPListItem Add(string folderUrl, SPFileSystemObjectType underlyingObjectType, string leafName)
		{
			var folder = string.IsNullOrEmpty(folderUrl) ? list.RootFolder.ServerRelativeUrl : list.ParentWeb.ToServerRelative(folderUrl);
			var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
			{
				{ "ID", 0 }, { "UniqueId", Guid.NewGuid() }, { "FileDirRef", folder },
				{ "FSObjType", underlyingObjectType == SPFileSystemObjectType.Folder ? 1 : 0 }, { "FileLeafRef", leafName },
			};
			var item = new SPListItem(list, row) { Row = null };
			var ct = underlyingObjectType == SPFileSystemObjectType.Folder
				? list.ContentTypes.Cast<SPContentType>().FirstOrDefault(c => SPBuiltInContentTypeId.Folder.IsParentOf(c.Id))
				: list.ContentTypes.Cast<SPContentType>().FirstOrDefault(c => !SPBuiltInContentTypeId.Folder.IsParentOf(c.Id));
			item.Assigned.Add("ContentTypeId");
			item.Values["ContentTypeId"] = ct != null ? ct.Id : (underlyingObjectType == SPFileSystemObjectType.Folder ? SPBuiltInContentTypeId.Folder : SPBuiltInContentTypeId.Item);
			if (underlyingObjectType == SPFileSystemObjectType.Folder && leafName != null) item.Values["Title"] = leafName;
			return item;
		}

		public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
	}

	public partial class SPFolder
	{
		readonly SPList list;
		readonly SPListItem item;
		internal SPFolder(SPList list, string serverRelativeUrl, SPListItem item) { this.list = list; ServerRelativeUrl = serverRelativeUrl; this.item = item; }

		/// <summary>
		/// True whenever the folder was built with a list, with no check that a folder is stored at
		/// the url; SharePoint's Exists reports whether the folder is really there.
		/// </summary>
		public bool Exists { get { return list != null; } }
		public string ServerRelativeUrl { get; }
		public string Name { get { return ServerRelativeUrl.TrimEnd('/').Split('/').Last(); } }
		public string Url { get { var web = list == null ? "" : list.ParentWeb.ServerRelativeUrl.TrimEnd('/'); return ServerRelativeUrl.Substring(Math.Min(web.Length, ServerRelativeUrl.Length)).TrimStart('/'); } }
		public SPListItem Item { get { return item; } }
		public Guid UniqueId { get { return item == null ? (list == null ? Guid.Empty : list.ID) : item.UniqueId; } }
		public SPWeb ParentWeb { get { return list == null ? null : list.ParentWeb; } }
		/// <summary>
		/// Does nothing in this stub; SharePoint's SPFolder.Update saves changes made to the
		/// folder's properties.
		/// </summary>
		public void Update() { }
	}

	public partial class SPFile
	{
		readonly SPListItem item;
		internal SPFile(SPListItem item) { this.item = item; }
		public SPListItem Item { get { return item; } }
		public string Name { get { return item.Name; } }
		public string Url { get { return item.Url; } }
		public string ServerRelativeUrl { get { return item.FileRef; } }
		/// <summary>The user the file is checked out to (login kept in the stored row as CheckoutUser), or null.</summary>
		public SPUser CheckedOutByUser { get { object v; return item.Values.TryGetValue("CheckoutUser", out v) && v != null ? item.Web.SiteUsers[(string)v] : null; } }
		public SPUser CheckedOutBy { get { return CheckedOutByUser; } }
		/// <summary>Checks the file out to the current user, at once (no Update needed).</summary>
		public void CheckOut()
		{
			item.Values["CheckoutUser"] = item.Web.CurrentUser.LoginName;
			if (item.Row != null) item.Row["CheckoutUser"] = item.Values["CheckoutUser"];
		}
	}

	public partial class SPView
	{
		internal SPView(SPList list, string title, string query, IEnumerable<string> fields, uint rowLimit)
		{
			ParentList = list;
			ID = Guid.NewGuid();
			Title = title;
			Query = query;
			RowLimit = rowLimit;
			ViewFields = new SPViewFieldCollection(fields);
		}
		public Guid ID { get; }
		public string Title { get; set; }
		public string Query { get; set; }
		public SPViewFieldCollection ViewFields { get; }
		public uint RowLimit { get; set; }
		public bool Paged { get; set; }
		public SPViewScope Scope { get; set; }
		public bool Hidden { get; set; }
		public bool DefaultView { get; set; }
		public bool PersonalView { get; set; }
		public SPList ParentList { get; }
		public string Url { get { return SPUrlUtilityCore.Combine(ParentList.RootFolder.Url, (ParentList.IsLibrary ? "Forms/" : "") + (DefaultView && Title == "All Items" ? "AllItems" : Title.Replace(" ", "")) + ".aspx"); } }
		public string ServerRelativeUrl { get { return SPUrlUtilityCore.Combine(ParentList.ParentWeb.ServerRelativeUrl, Url); } }
		/// <summary>
		/// Does nothing in this stub, as view properties are already held in memory; SharePoint's
		/// SPView.Update saves changes to the view's query, fields and settings.
		/// </summary>
		public void Update() { }
	}

	public partial class SPViewFieldCollection : IEnumerable
	{
		readonly List<string> fields;
		internal SPViewFieldCollection(IEnumerable<string> fields) { this.fields = fields == null ? new List<string>() : fields.ToList(); }
		public int Count { get { return fields.Count; } }
		public string this[int index] { get { return fields[index]; } }
		public void Add(string strField) { fields.Add(strField); }
		public void Add(SPField field) { fields.Add(field.InternalName); }
		public void DeleteAll() { fields.Clear(); }
		public bool Exists(string strField) { return fields.Contains(strField); }
		public IEnumerator GetEnumerator() { return fields.ToList().GetEnumerator(); }
	}

	public partial class SPViewCollection : IEnumerable
	{
		public enum SPViewType { Html = 1, Grid = 2048, Calendar = 524288, Recurrence = 8193, Chart = 131072, Gantt = 67108864 }

		readonly SPList list;
		internal readonly List<SPView> views = new List<SPView>();
		internal SPViewCollection(SPList list) { this.list = list; }

		public SPList List { get { return list; } }
		public int Count { get { return views.Count; } }
		public SPView this[int index] { get { return views[index]; } }
		public SPView this[Guid id] { get { var v = views.FirstOrDefault(x => x.ID == id); if (v == null) throw new ArgumentException("View does not exist."); return v; } }
		public SPView this[string title] { get { var v = views.FirstOrDefault(x => x.Title == title); if (v == null) throw new ArgumentException("View does not exist."); return v; } }

		public SPView Add(string strViewName, StringCollection strCollViewFields, string strQuery, uint iRowLimit, bool bPaged, bool bMakeViewDefault)
		{
			return Add(strViewName, strCollViewFields, strQuery, iRowLimit, bPaged, bMakeViewDefault, SPViewType.Html, false);
		}
		public SPView Add(string strViewName, StringCollection strCollViewFields, string strQuery, uint iRowLimit, bool bPaged, bool bMakeViewDefault, SPViewType type, bool bPersonalView)
		{
			var v = new SPView(list, strViewName, strQuery, strCollViewFields == null ? null : strCollViewFields.Cast<string>(), iRowLimit) { Paged = bPaged, PersonalView = bPersonalView };
			if (bMakeViewDefault) foreach (var o in views) o.DefaultView = false;
			v.DefaultView = bMakeViewDefault || views.Count == 0;
			views.Add(v);
			return v;
		}
		public IEnumerator GetEnumerator() { return views.ToList().GetEnumerator(); }
	}

	public partial class SPForm
	{
		internal SPForm(SPList list, PAGETYPE type, string leaf) { List = list; Type = type; Url = SPUrlUtilityCore.Combine(list.RootFolder.Url, (list.IsLibrary ? "Forms/" : "") + leaf); }
		internal SPList List { get; }
		public PAGETYPE Type { get; }
		/// <summary>Web-relative url of the form page; a list can point a form at a custom page (SetUrl).</summary>
		public string Url { get; internal set; }
		public string ServerRelativeUrl { get { return SPUrlUtilityCore.Combine(List.ParentWeb.ServerRelativeUrl, Url); } }
	}

	public partial class SPFormCollection : IEnumerable
	{
		readonly List<SPForm> forms = new List<SPForm>();
		internal SPFormCollection(SPList list)
		{
			forms.Add(new SPForm(list, PAGETYPE.PAGE_DISPLAYFORM, "DispForm.aspx"));
			forms.Add(new SPForm(list, PAGETYPE.PAGE_EDITFORM, "EditForm.aspx"));
			forms.Add(new SPForm(list, PAGETYPE.PAGE_NEWFORM, "NewForm.aspx"));
		}
		public SPForm this[PAGETYPE type] { get { return forms.FirstOrDefault(f => f.Type == type); } }
		public int Count { get { return forms.Count; } }
		public IEnumerator GetEnumerator() { return forms.GetEnumerator(); }
	}

	/// <summary>A CAML query (the Where/OrderBy text, view fields, attributes, folder, row limit). Not enumerable.</summary>
	public partial class SPQuery
	{
		public SPQuery() { }
		public SPQuery(SPView view)
		{
			Query = view.Query;
			ViewFields = string.Concat(view.ViewFields.Cast<string>().Select(f => "<FieldRef Name=\"" + f + "\" />"));
			RowLimit = view.RowLimit;
			if (view.Scope != SPViewScope.Default) ViewAttributes = "Scope=\"" + view.Scope + "\"";
		}
		public SPQuery(SPQuery query)
		{
			Query = query.Query; ViewFields = query.ViewFields; ViewAttributes = query.ViewAttributes; Folder = query.Folder; RowLimit = query.RowLimit;
		}
		public string Query { get; set; }
		public string ViewFields { get; set; }
		public string ViewAttributes { get; set; }
		public SPFolder Folder { get; set; }
		public uint RowLimit { get; set; }
	}
}
