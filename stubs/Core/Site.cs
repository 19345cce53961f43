// Plain in-memory stand-in for SharePoint (not SharePoint): site collections, webs, users, groups, roles, security, context.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;

namespace Microsoft.SharePoint
{
	/// <summary>Site collection. Every SPSite object is a handle on shared in-memory state (new SPSite(id) finds it).</summary>
	public partial class SPSite : IDisposable
	{
		internal sealed class State
		{
			public Guid Id = Guid.NewGuid();
			public string Url;
			public SPWebApplication App;
			public SPWeb.State RootWeb;
			public List<SPWeb.State> Webs = new List<SPWeb.State>();
			public List<SPUser> Users = new List<SPUser>();
			public List<SPGroup> Groups = new List<SPGroup>();
			public SPFeatureCollection Features;
			public string OwnerLogin;
			public int NextPrincipalId = 1;
		}
		internal readonly State S;

		internal SPSite(SPWebApplication app, string url, string ownerLogin)
		{
			S = new State { Url = url, App = app, OwnerLogin = ownerLogin };
			S.Features = new SPFeatureCollection(this, SPFeatureScope.Site);
			var root = new SPWeb.State { Site = S, ServerRelativeUrl = new Uri(url).AbsolutePath, Title = "" };
			S.RootWeb = root;
			S.Webs.Add(root);
			if (!string.IsNullOrEmpty(ownerLogin)) EnsureUser(ownerLogin);
			new SPWeb(this, root).InitNewWeb();
		}
		internal SPSite(State s) { S = s; }

		public SPSite(Guid id)
		{
			var site = SPFarm.Local.AllSites.FirstOrDefault(x => x.ID == id);
			if (site == null) throw new System.IO.FileNotFoundException("The site with the id " + id + " could not be found.");
			S = site.S;
		}

		public SPSite(string requestUrl)
		{
			var url = requestUrl.TrimEnd('/');
			var site = SPFarm.Local.AllSites.Where(x => (url + "/").StartsWith(x.Url + "/", StringComparison.OrdinalIgnoreCase))
				.OrderByDescending(x => x.Url.Length).FirstOrDefault();
			if (site == null) throw new System.IO.FileNotFoundException("The site " + requestUrl + " could not be found.");
			S = site.S;
		}

		public Guid ID { get { return S.Id; } }
		public string Url { get { return S.Url; } }
		public string ServerRelativeUrl { get { return S.RootWeb.ServerRelativeUrl; } }
		public SPWebApplication WebApplication { get { return S.App; } }
		public SPWeb RootWeb { get { return new SPWeb(this, S.RootWeb); } }
		public SPFeatureCollection Features { get { return S.Features; } }
		public SPWebCollection AllWebs { get { return new SPWebCollection(this, S.Webs); } }

		public SPWeb OpenWeb() { return new SPWeb(this, S.RootWeb); }
		public SPWeb OpenWeb(Guid id)
		{
			var w = S.Webs.FirstOrDefault(x => x.Id == id);
			if (w == null) throw new System.IO.FileNotFoundException("There is no web with the id " + id + ".");
			return new SPWeb(this, w);
		}
		/// <summary>Opens the web at a server-relative or site-relative url (the deepest web whose url is a prefix).</summary>
		public SPWeb OpenWeb(string strUrl)
		{
			var path = strUrl;
			if (path.StartsWith("http", StringComparison.OrdinalIgnoreCase)) path = new Uri(path).AbsolutePath;
			if (!path.StartsWith("/")) path = SPUrlUtilityCore.Combine(S.RootWeb.ServerRelativeUrl, path);
			path = path.TrimEnd('/');
			var w = S.Webs.Where(x => string.Equals(x.ServerRelativeUrl.TrimEnd('/'), path, StringComparison.OrdinalIgnoreCase)).FirstOrDefault()
				?? S.Webs.Where(x => (path + "/").StartsWith(x.ServerRelativeUrl.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase))
					.OrderByDescending(x => x.ServerRelativeUrl.Length).First();
			return new SPWeb(this, w);
		}

		internal SPUser EnsureUser(string login)
		{
			var u = S.Users.FirstOrDefault(x => string.Equals(x.LoginName, login, StringComparison.OrdinalIgnoreCase) || string.Equals(x.Name, login, StringComparison.OrdinalIgnoreCase));
			if (u != null) return u;
			u = new SPUser(this, S.NextPrincipalId++, login);
			S.Users.Add(u);
			return u;
		}

		/// <summary>
		/// Dispose does nothing in this stub, unlike SharePoint, where disposing an SPSite releases
		/// the resources it holds. Here the shared in-memory state stays reachable through other
		/// handles and through new SPSite calls.
		/// </summary>
		public void Dispose() { }
	}

	/// <summary>A web. Every SPWeb object is a handle on shared in-memory state.</summary>
	public partial class SPWeb : IDisposable
	{
		internal sealed class State
		{
			public Guid Id = Guid.NewGuid();
			public SPSite.State Site;
			public State Parent;
			public string ServerRelativeUrl;
			public string Title;
			public string Description;
			public string WebTemplate;
			public int Configuration;
			public int Language = 1033;
			public CultureInfo Locale = new CultureInfo(1033);
			public int CurrencyLocaleID = 1033;
			public int UIVersion = 4;
			public SPListCollection Lists;
			public SPFieldCollection Fields;
			public SPContentTypeCollection ContentTypes;
			public SPRoleDefinitionCollection RoleDefinitions;
			public SPRoleAssignmentCollection RoleAssignments;
			public SPFeatureCollection Features;
			public Hashtable Properties = new Hashtable();
			public Dictionary<string, string> Files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		}
		internal readonly State S;
		readonly SPSite site;

		internal SPWeb(SPSite site, State s) { this.site = site; S = s; }

		/// <summary>Creates the parts a new (blank) web holds: base fields, base content types, role definitions.</summary>
		internal void InitNewWeb()
		{
			S.Lists = new SPListCollection(this);
			S.Fields = new SPFieldCollection(this, null);
			S.ContentTypes = new SPContentTypeCollection(this, null);
			S.RoleDefinitions = new SPRoleDefinitionCollection(this);
			S.RoleAssignments = new SPRoleAssignmentCollection();
			S.Features = new SPFeatureCollection(this, SPFeatureScope.Web);
			SPBaseSchema.AddBaseFields(S.Fields);
			SPBaseSchema.AddBaseContentTypes(this);
		}

		public Guid ID { get { return S.Id; } }
		public string Title { get { return S.Title; } set { S.Title = value; } }
		public string Description { get { return S.Description; } set { S.Description = value; } }
		public string Name { get { return S.ServerRelativeUrl.TrimEnd('/').Split('/').Last(); } }
		public string ServerRelativeUrl { get { return S.ServerRelativeUrl; } }
		public string Url { get { var u = new Uri(S.Site.Url); return u.GetLeftPart(UriPartial.Authority) + S.ServerRelativeUrl.TrimEnd('/'); } }
		public SPSite Site { get { return site; } }
		public bool IsRootWeb { get { return S.Parent == null; } }
		public SPWeb ParentWeb { get { return S.Parent == null ? null : new SPWeb(site, S.Parent); } }
		public string WebTemplate { get { return S.WebTemplate; } }
		public int Configuration { get { return S.Configuration; } }
		public uint Language { get { return (uint)S.Language; } }
		public CultureInfo Locale { get { return S.Locale; } set { S.Locale = value; } }
		public int CurrencyLocaleID { get { return S.CurrencyLocaleID; } set { S.CurrencyLocaleID = value; } }
		public int UIVersion { get { return S.UIVersion; } set { S.UIVersion = value; } }
		/// <summary>
		/// In this stub this is a plain flag that no update checks. In SharePoint it governs
		/// whether changes are allowed on a GET request or without a form digest.
		/// </summary>
		public bool AllowUnsafeUpdates { get; set; }
		public Hashtable Properties { get { return S.Properties; } }

		public SPListCollection Lists { get { return S.Lists.For(this); } }
		public SPFieldCollection Fields { get { return S.Fields; } }
		public SPFieldCollection AvailableFields { get { return new SPFieldCollection(this, null, WebChain().SelectMany(w => w.Fields.Cast<SPField>())); } }
		public SPContentTypeCollection ContentTypes { get { return S.ContentTypes; } }
		public SPContentTypeCollection AvailableContentTypes { get { return new SPContentTypeCollection(this, null, WebChain().SelectMany(w => w.ContentTypes.Cast<SPContentType>())); } }
		public SPRoleDefinitionCollection RoleDefinitions { get { return S.RoleDefinitions; } }
		public SPRoleAssignmentCollection RoleAssignments { get { return S.RoleAssignments; } }
		public SPFeatureCollection Features { get { return S.Features; } }
		public SPWebCollection Webs { get { return new SPWebCollection(site, site.S.Webs.Where(w => w.Parent == S).ToList(), this); } }

		internal IEnumerable<SPWeb> WebChain()
		{
			for (var w = S; w != null; w = w.Parent) yield return new SPWeb(site, w);
		}

		public SPUserCollection SiteUsers { get { return new SPUserCollection(site.S.Users); } }
		public SPGroupCollection SiteGroups { get { return new SPGroupCollection(site); } }
		public SPUser EnsureUser(string logonName) { return site.EnsureUser(logonName); }

		/// <summary>The user of the current request (the host's authenticated user), else the site owner.</summary>
		public SPUser CurrentUser
		{
			get
			{
				var ctx = HttpContext.Current;
				string login = null;
				if (ctx != null && ctx.User != null && ctx.User.Identity != null && ctx.User.Identity.IsAuthenticated) login = ctx.User.Identity.Name;
				login = login ?? SPContext.CurrentUserLogin ?? site.S.OwnerLogin ?? Environment.UserName;
				return site.EnsureUser(login);
			}
		}

		public SPList GetList(string strUrl)
		{
			var path = ToServerRelative(strUrl);
			var list = S.Lists.All.Where(l => (path + "/").StartsWith(l.RootFolder.ServerRelativeUrl + "/", StringComparison.OrdinalIgnoreCase))
				.OrderByDescending(l => l.RootFolder.ServerRelativeUrl.Length).FirstOrDefault();
			if (list == null) throw new System.IO.FileNotFoundException("The list " + strUrl + " does not exist.");
			return list;
		}

		public SPFolder GetFolder(string strUrl)
		{
			var path = ToServerRelative(strUrl);
			foreach (var list in S.Lists.All)
			{
				var f = list.FindFolder(path);
				if (f != null) return f;
			}
			return new SPFolder(null, path, null);
		}

		public SPListItem GetListItem(string strUrl)
		{
			var path = ToServerRelative(strUrl);
			foreach (var list in S.Lists.All)
			{
				var item = list.FindItemByUrl(path);
				if (item != null) return item;
			}
			throw new System.IO.FileNotFoundException("The item " + strUrl + " does not exist.");
		}

		internal string ToServerRelative(string url)
		{
			var path = url;
			if (path.StartsWith("http", StringComparison.OrdinalIgnoreCase)) path = new Uri(path).AbsolutePath;
			if (!path.StartsWith("/")) path = SPUrlUtilityCore.Combine(S.ServerRelativeUrl, path);
			return Uri.UnescapeDataString(path.TrimEnd('/'));
		}

		/// <summary>Applies a web template (name "NAME#configuration") to this web: records it, runs the template's provisioning and activates the features stapled to it.</summary>
		public void ApplyWebTemplate(string strWebTemplate)
		{
			var name = strWebTemplate;
			int config = 0;
			var hash = strWebTemplate.IndexOf('#');
			if (hash >= 0) { name = strWebTemplate.Substring(0, hash); int.TryParse(strWebTemplate.Substring(hash + 1), out config); }
			S.WebTemplate = name;
			S.Configuration = config;
			SPDefinitions.ProvisionWeb(this, name, config);
			SPDefinitions.ActivateStapledFeatures(this, name + "#" + config);
		}

		/// <summary>
		/// Update does nothing in this stub, unlike SharePoint, where it commits changed web
		/// properties. Here the setters write straight into the shared state, so changes are
		/// visible at once without calling Update.
		/// </summary>
		public void Update() { }
		public void Dispose() { }
		public override bool Equals(object obj) { return base.Equals(obj); }
		public override int GetHashCode() { return base.GetHashCode(); }
	}

	public partial class SPWebCollection : IEnumerable<SPWeb>
	{
		readonly SPSite site;
		readonly List<SPWeb.State> webs;
		readonly SPWeb parent;
		internal SPWebCollection(SPSite site, List<SPWeb.State> webs, SPWeb parent = null) { this.site = site; this.webs = webs; this.parent = parent; }

		public int Count { get { return webs.Count; } }
		public SPWeb this[int index] { get { return new SPWeb(site, webs[index]); } }

		public SPWeb Add(string strWebUrl) { return Add(strWebUrl, strWebUrl, "", 1033, (string)null, false, false); }

		/// <summary>Creates a sub web below the collection's parent web and, when a template name is given, applies it (the definition's provisioning provider runs).</summary>
		public SPWeb Add(string strWebUrl, string strTitle, string strDescription, uint nLCID, string strWebTemplate, bool useUniquePermissions, bool bConvertIfThere)
		{
			// This stub ignores useUniquePermissions and bConvertIfThere. SharePoint uses the
			// first to break permission inheritance for the new web and the second to convert an
			// existing folder at that url.
			var parentWeb = parent ?? site.RootWeb;
			var s = new SPWeb.State { Site = site.S, Parent = parentWeb.S, Title = strTitle, Description = strDescription, Language = (int)nLCID,
				ServerRelativeUrl = SPUrlUtilityCore.Combine(parentWeb.ServerRelativeUrl, strWebUrl.Trim('/')) };
			if (site.S.Webs.Any(w => string.Equals(w.ServerRelativeUrl, s.ServerRelativeUrl, StringComparison.OrdinalIgnoreCase)))
				throw new SPException("The Web site address \"" + s.ServerRelativeUrl + "\" is already in use.");
			site.S.Webs.Add(s);
			var web = new SPWeb(site, s);
			web.InitNewWeb();
			if (!string.IsNullOrEmpty(strWebTemplate)) web.ApplyWebTemplate(strWebTemplate);
			return web;
		}
		public SPWeb Add(string strWebUrl, string strTitle, string strDescription, uint nLCID, SPWebTemplate webTemplate, bool useUniquePermissions, bool bConvertIfThere)
		{
			return Add(strWebUrl, strTitle, strDescription, nLCID, webTemplate == null ? null : webTemplate.Name, useUniquePermissions, bConvertIfThere);
		}

		public IEnumerator<SPWeb> GetEnumerator() { return webs.Select(w => new SPWeb(site, w)).ToList().GetEnumerator(); }
		IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
	}

	public partial class SPListCollection : IEnumerable
	{
		internal readonly List<SPList> All = new List<SPList>();
		readonly SPWeb web;
		readonly SPListCollection owner;
		internal SPListCollection(SPWeb web) { this.web = web; owner = this; }
		SPListCollection(SPWeb web, SPListCollection owner) { this.web = web; this.owner = owner; All = owner.All; }
		internal SPListCollection For(SPWeb w) { return new SPListCollection(w, owner); }

		public SPWeb Web { get { return web; } }
		public int Count { get { return All.Count; } }
		public SPList this[int index] { get { return All[index]; } }
		public SPList this[Guid uniqueID]
		{
			get
			{
				var l = All.FirstOrDefault(x => x.ID == uniqueID);
				if (l == null) throw new SPException("List does not exist. The page you selected contains a list that does not exist.");
				return l;
			}
		}
		public SPList this[string strListName]
		{
			get
			{
				var l = TryGetList(strListName);
				if (l == null) throw new ArgumentException("List '" + strListName + "' does not exist at site with URL '" + web.Url + "'.");
				return l;
			}
		}
		public SPList TryGetList(string listTitle) { return All.FirstOrDefault(x => string.Equals(x.Title, listTitle, StringComparison.OrdinalIgnoreCase)); }

		public Guid Add(string title, string description, SPListTemplateType templateType)
		{
			return Add(title, description, null, null, (int)templateType, null);
		}
		public Guid Add(string title, string description, string url, string featureId, int templateType, string docTemplateType)
		{
			// This stub ignores featureId and docTemplateType and accepts a duplicate title.
			// SharePoint throws an SPException when a list with the same title already exists in
			// the web.
			var list = new SPList(web, title, description, string.IsNullOrEmpty(url) ? title : url, templateType);
			All.Add(list);
			return list.ID;
		}

		public IEnumerator GetEnumerator() { return All.ToList().GetEnumerator(); }
	}

	public partial class SPWebTemplate
	{
		public SPWebTemplate(string name, string title) { Name = name; Title = title; }
		public string Name { get; }
		public string Title { get; }
	}

	#region principals and roles

	public abstract partial class SPPrincipal
	{
		public int ID { get; internal set; }
		public string Name { get; set; }
		public string LoginName { get; internal set; }
		public override string ToString() { return LoginName ?? Name; }
	}

	public partial class SPUser : SPPrincipal
	{
		internal SPUser(SPSite site, int id, string login)
		{
			ID = id; LoginName = login;
			var slash = login.LastIndexOf('\\');
			Name = slash >= 0 ? login.Substring(slash + 1) : login;
			var bar = Name.LastIndexOf('|');
			if (bar >= 0) Name = Name.Substring(bar + 1);
		}
		public string Email { get; set; }
	}

	public partial class SPGroup : SPPrincipal
	{
		internal SPGroup(int id, string name) { ID = id; Name = name; LoginName = name; }
		public List<SPUser> Users { get; } = new List<SPUser>();
		public void AddUser(SPUser user) { if (!Users.Contains(user)) Users.Add(user); }
	}

	public partial class SPUserCollection : IEnumerable
	{
		readonly List<SPUser> users;
		internal SPUserCollection(List<SPUser> users) { this.users = users; }
		public int Count { get { return users.Count; } }
		public SPUser this[int index] { get { return users[index]; } }
		public SPUser this[string loginName]
		{
			get
			{
				var u = users.FirstOrDefault(x => string.Equals(x.LoginName, loginName, StringComparison.OrdinalIgnoreCase) || string.Equals(x.Name, loginName, StringComparison.OrdinalIgnoreCase));
				if (u == null) throw new SPException("User cannot be found.");
				return u;
			}
		}
		public IEnumerator GetEnumerator() { return users.ToList().GetEnumerator(); }
	}

	public partial class SPGroupCollection : IEnumerable
	{
		readonly SPSite site;
		internal SPGroupCollection(SPSite site) { this.site = site; }
		public int Count { get { return site.S.Groups.Count; } }
		public SPGroup this[string name]
		{
			get
			{
				var g = site.S.Groups.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
				if (g == null) throw new SPException("Group cannot be found.");
				return g;
			}
		}
		public void Add(string name, SPMember owner, SPUser defaultUser, string description)
		{
			// Only the name is kept. Owner, defaultUser and description are ignored and no
			// duplicate check is made, whereas SharePoint records the owner and description, adds
			// the default user as a member and throws for a group name already in use.
			site.S.Groups.Add(new SPGroup(site.S.NextPrincipalId++, name));
		}
		public IEnumerator GetEnumerator() { return site.S.Groups.ToList().GetEnumerator(); }
	}

	public partial class SPMember { }

	public enum SPRoleType { None = 0, Guest = 1, Reader = 2, Contributor = 3, WebDesigner = 4, Administrator = 5, Editor = 6 }

	public partial class SPRoleDefinition
	{
		internal SPRoleDefinition(string name, SPRoleType type) { Name = name; Type = type; }
		public string Name { get; set; }
		public SPRoleType Type { get; }
		public int Id { get { return (int)Type; } }
	}

	public partial class SPRoleDefinitionCollection : IEnumerable
	{
		readonly List<SPRoleDefinition> defs = new List<SPRoleDefinition>();
		internal SPRoleDefinitionCollection(SPWeb web)
		{
			defs.Add(new SPRoleDefinition("Full Control", SPRoleType.Administrator));
			defs.Add(new SPRoleDefinition("Design", SPRoleType.WebDesigner));
			defs.Add(new SPRoleDefinition("Contribute", SPRoleType.Contributor));
			defs.Add(new SPRoleDefinition("Read", SPRoleType.Reader));
			defs.Add(new SPRoleDefinition("Limited Access", SPRoleType.Guest));
		}
		public SPRoleDefinition GetByType(SPRoleType roleType)
		{
			var d = defs.FirstOrDefault(x => x.Type == roleType);
			if (d == null) throw new SPException("Role definition cannot be found.");
			return d;
		}
		public SPRoleDefinition this[string name] { get { return defs.First(x => x.Name == name); } }
		public int Count { get { return defs.Count; } }
		public IEnumerator GetEnumerator() { return defs.GetEnumerator(); }
	}

	public partial class SPRoleDefinitionBindingCollection : IEnumerable
	{
		readonly List<SPRoleDefinition> defs = new List<SPRoleDefinition>();
		public void Add(SPRoleDefinition roleDefinition) { if (!defs.Contains(roleDefinition)) defs.Add(roleDefinition); }
		public void Remove(SPRoleDefinition roleDefinition) { defs.Remove(roleDefinition); }
		public int Count { get { return defs.Count; } }
		public SPRoleDefinition this[int index] { get { return defs[index]; } }
		public bool Contains(SPRoleDefinition roleDefinition) { return defs.Contains(roleDefinition); }
		public IEnumerator GetEnumerator() { return defs.GetEnumerator(); }
	}

	public partial class SPRoleAssignment
	{
		public SPRoleAssignment(SPPrincipal principal) { Member = principal; }
		public SPPrincipal Member { get; }
		public SPRoleDefinitionBindingCollection RoleDefinitionBindings { get; } = new SPRoleDefinitionBindingCollection();
	}

	public partial class SPRoleAssignmentCollection : IEnumerable
	{
		readonly List<SPRoleAssignment> items = new List<SPRoleAssignment>();
		internal List<SPRoleAssignment> Items { get { return items; } }
		public void Add(SPRoleAssignment roleAssignment)
		{
			var existing = items.FirstOrDefault(a => a.Member == roleAssignment.Member);
			if (existing == null) { items.Add(roleAssignment); return; }
			foreach (SPRoleDefinition d in roleAssignment.RoleDefinitionBindings) existing.RoleDefinitionBindings.Add(d);
		}
		public int Count { get { return items.Count; } }
		public SPRoleAssignment this[int index] { get { return items[index]; } }
		public void Remove(int index) { items.RemoveAt(index); }
		public void Remove(SPPrincipal principal) { items.RemoveAll(a => a.Member == principal); }
		public IEnumerator GetEnumerator() { return items.ToList().GetEnumerator(); }
	}

	#endregion

	public static partial class SPSecurity
	{
		public delegate void CodeToRunElevated();

		/// <summary>There is no second identity in this stand-in: the code runs at once on the calling thread.</summary>
		public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode) { secureCode(); }

		public sealed partial class SuppressAccessDeniedRedirectInScope : IDisposable
		{
			public SuppressAccessDeniedRedirectInScope() { }
			/// <summary>
			/// The scope has no effect in this stub, which has no access-denied redirect for it to
			/// suppress.
			/// </summary>
			public void Dispose() { }
		}
	}

	public partial class SPException : Exception
	{
		public SPException() { }
		public SPException(string message) : base(message) { }
		public SPException(string message, Exception innerException) : base(message, innerException) { }
	}

	/// <summary>
	/// The current request's context. The host sets it per request with SPContext.SetCurrent (kept in HttpContext.Current.Items);
	/// outside a request (tests) it falls back to a per-thread value.
	/// </summary>
	public partial class SPContext
	{
		const string ItemsKey = "Microsoft.SharePoint.SPContext";
		[ThreadStatic] static SPContext threadContext;
		[ThreadStatic] internal static string CurrentUserLogin;

		public static SPContext Current
		{
			get
			{
				var http = HttpContext.Current;
				if (http != null && http.Items[ItemsKey] is SPContext c) return c;
				return threadContext;
			}
		}

		/// <summary>Sets the context of the current request (or thread when there is no request); null clears it.</summary>
		public static void SetCurrent(SPContext context)
		{
			var http = HttpContext.Current;
			if (http != null) http.Items[ItemsKey] = context;
			else threadContext = context;
		}

		public SPContext(SPWeb web) { Web = web; }

		public static SPContext GetContext(HttpContext context, Guid viewId, Guid listId, SPWeb web)
		{
			var list = web.Lists[listId];
			var view = viewId == Guid.Empty ? list.DefaultView : list.Views[viewId];
			var ctx = new SPContext(web) { List = list, View = view };
			var current = Current;
			if (current != null) { ctx.ItemId = current.ListId == listId ? current.ItemId : 0; ctx.FormContext = current.FormContext; ctx.IsPopUI = current.IsPopUI; }
			return ctx;
		}

		public SPWeb Web { get; set; }
		public SPSite Site { get { return Web == null ? null : Web.Site; } }
		public SPList List { get; set; }
		public Guid ListId { get { return List == null ? Guid.Empty : List.ID; } }
		public SPView View { get; set; }
		public SPContext ViewContext { get { return this; } }
		public int ItemId { get; set; }
		public string RootFolderUrl { get; set; }
		public bool IsPopUI { get; set; }

		SPListItem item;
		public SPListItem ListItem
		{
			get
			{
				if (item == null && List != null && ItemId > 0) item = List.GetItemById(ItemId);
				// a new form works on a new, not yet saved item (in the folder the request names)
				if (item == null && List != null && ItemId == 0 && FormContext != null && FormContext.FormMode == SPControlMode.New)
					item = List.Items.Add(string.IsNullOrEmpty(RootFolderUrl) ? List.RootFolder.ServerRelativeUrl : RootFolderUrl, SPFileSystemObjectType.File);
				return item;
			}
			set { item = value; if (value != null) ItemId = value.ID; }
		}
		public SPItem Item { get { return ListItem; } }

		SPFormContext formContext;
		public SPFormContext FormContext { get { return formContext; } set { formContext = value; } }
		/// <summary>Login of the user the current thread acts as when no HTTP user is present.</summary>
		public static void SetCurrentUserLogin(string login) { CurrentUserLogin = login; }
	}

	public partial class SPFormContext
	{
		public SPFormContext() { }
		public SPFormContext(SPControlMode mode) { FormMode = mode; }
		public SPControlMode FormMode { get; set; }
		/// <summary>The field controls of the current form; controls add themselves when they load.</summary>
		public List<BaseFieldControl> FieldControlCollection { get; } = new List<BaseFieldControl>();
	}
}
