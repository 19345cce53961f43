using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Zalvetra.at.Core.Utils;
using Zalvetra.at.SharePoint.Extensions;
using Zalvetra.at.SharePoint.Receiver;
using Zalvetra.at.SharePoint.Repositories;
using Zalvetra.at.SharePoint.Security;
using Zalvetra.at.SharePoint.Utils;
using SpQueryBuilder = Zalvetra.at.SharePoint.Utils.QueryBuilder;

namespace Zalvetra.at.SharePoint.Entities
{
	public abstract partial class Entity : IEntity
	{
		public const string CTYPE_ID = "0x";
		public const string ID_ = "ID";
		public const string UNIQUE_ID = "UniqueId";
		public const string CONTENTTYPEID = "ContentTypeId";
		public const string CONTENTTYPE = "ContentType";
		public const string TITLE = "Title";
		public const string LINK_TITLE = "LinkTitle";
		public const string LINK_TITLE_NO_MENU = "LinkTitleNoMenu";
		public const string FILELEAFREF = "FileLeafRef";
		public const string EDITOR = "Editor";
		public const string AUTHOR = "Author";
		public const string FSOBJTYPE = "FSObjType";
		public const string INVERSE_LOOKUP_KEY = "Inverse-{0}-{1}";

		public static readonly SPContentTypeId CTypeId = new SPContentTypeId(CTYPE_ID);

		private bool _loaded = false;
		private int _id;
		private string _title;
		private SPListItem _listItem;
		private SPItemEventProperties _eventProperties;
		private SPList _list;
		private SPWeb _web;
		private Dictionary<string, Object> _fieldsCache;
		private List<string> _modifiedFields;

		/// <summary>
		/// Cache for (single) lookup entities. KEY is the fieldname of the lookup field.
		/// </summary>
		private Dictionary<string, IEntity> _lookupCache;

		/// <summary>
		/// Cache for multi-lookup entities. KEY is the fieldname of 
		/// the lookup field or the inverse lookup key.
		/// </summary>
		private Dictionary<string, IEnumerable<IEntity>> _multiLookupCache;

		/// <summary>
		/// Contains the parent SPListItem when a call to the ParentItem member is made.
		/// </summary>
		private SPListItem _parentItem;

		#region properties

		/// <summary>
		/// Gets the ID of this item. Will always return the original ID even if the item has been modified or deleted.
		/// </summary>
		/// <value> The item id.</value>
		public int Id
		{
			get
			{
				if (_id <= 0 && ListItem != null)
				{
					// Reads the ID from the loaded item only when no positive ID was given, so an
					// ID passed to a constructor always wins over the item's value.
					_id = int.Parse(Convert.ToString(ListItem[ID_]));
				}

				return _id;
			}
		}

		/// <summary>
		/// Gets the unique id (GUID) of this item. Makes this item unique across lists and webs.
		/// </summary>
		/// <value>The unique id.</value>
		public Guid Unique_ID
		{
			get { return new Guid(Get<string>(UNIQUE_ID)); }
			set { Set(UNIQUE_ID, value); }
		}

		public string FSObjType { get { return Get<string>(FSOBJTYPE); } }

		public string FileLeafRef { get { return Get<string>(FILELEAFREF); } }

		public SPContentTypeId ContentTypeId
		{
			get
			{
				var id = Get<string>(CONTENTTYPEID);
				// An empty content type id falls back to the first content type of the list, e.g.
				// while a new item in an adding event has no value yet.
				return String.IsNullOrEmpty(id)
					? List.ContentTypes[0].Id
					: new SPContentTypeId(id);
			}
			set { Set(CONTENTTYPEID, value.ToString()); }
		}

		public string ContentType
		{
			get { return Get<string>(CONTENTTYPE); }
			set { Set(CONTENTTYPE, value); }
		}

		public string Title
		{
			// Before loading, the title given to the constructor is returned without touching the
			// server; once loaded, or when that title is empty, the field value is read.
			get { return !_loaded && !String.IsNullOrEmpty(_title) ? _title : Get<string>(TITLE); }
			set { Set(TITLE, value); }
		}

		public SPUser Author
		{
			get { return (SPUser) GetUserOrGroup(AUTHOR); }
			set { SetUserOrGroup(AUTHOR, value); }
		}

		public SPUser Editor
		{
			get { return (SPUser) GetUserOrGroup(EDITOR); }
			set { SetUserOrGroup(EDITOR, value); }
		}

		public SPListItem ListItem
		{
			get
			{
				LazyLoad();
				return _listItem;
			}
		}

		/// <summary>
		/// Gets the parent of this entity.
		/// </summary>
		/// <value>The parent item.</value>
		public SPListItem ParentItem
		{
			get
			{
				if (_parentItem == null)
				{
					// when the list items of _web does not correspond to this list item (using linked lists)
					// we leave the code
					if (ListItem == null || _web == null || !ListItem.Url.Contains("/")) return null;
					// get the parent folder by url and create a SPListItem from it. If it does not exist
					// we leave the function
					SPFolder parentFolder = _web.GetFolder(ListItem.Url.Substring(0, ListItem.Url.LastIndexOf("/")));
					// A missing folder is not cached, so the next call tries the lookup again.
					if (!parentFolder.Exists) return null;
					// get the underlying list item from the branch folder
					_parentItem = parentFolder.Item;
				}
				return _parentItem;
			}
		}

		/// <summary>
		/// Gets the list this item belongs to.
		/// </summary>
		/// <value>The list this item belongs to.</value>
		public SPList List
		{
			get { return _list; }
		}

		/// <summary>
		/// Gets the SPWeb this item belongs to.
		/// </summary>
		/// <value>The SPWeb this item belongs to.</value>
		public SPWeb Web
		{
			get { return _web; }
		}

		protected bool IsSynchronous
		{
			// True only inside adding, updating or deleting receivers; saving is then left to the
			// event pipeline.
			get { return _eventProperties != null && _eventProperties.IsSynchronousEvent(); }
		}

		public bool IsModified
		{
			// An entity that has not loaded yet never reports changes, because the modified list
			// only exists after Initialize.
			get { return _loaded && _modifiedFields.Count > 0; }
		}

		public IEnumerable<string> ModifiedFields
		{
			// Null rather than an empty list before loading.
			get { return _loaded ? _modifiedFields : null; }
		}

		/// <summary>
		/// Lazy created lookup cache for single lookup fields.
		/// </summary>
		/// <value>The lookup cache.</value>
		private Dictionary<string, IEntity> LookupCache
		{
			get
			{
				if (_lookupCache == null)
				{
					_lookupCache = new Dictionary<string, IEntity>();
				}
				return _lookupCache;
			}
		}

		/// <summary>
		/// Lazy created lookup cache for multiple lookup fields.
		/// </summary>
		/// <value>The multi lookup cache.</value>
		private Dictionary<string, IEnumerable<IEntity>> MultiLookupCache
		{
			get
			{
				if (_multiLookupCache == null)
				{
					_multiLookupCache = new Dictionary<string, IEnumerable<IEntity>>();
				}
				return _multiLookupCache;
			}
		}

		#endregion

		#region constructors

		protected Entity()
		{
		}

		/// <summary>
		/// Lazy Loads the list item
		/// </summary>
		/// <param name="id">The ID.</param>
		/// <param name="title">The title.</param>
		public Entity(int id, string title)
			: this()
		{
			_id = id;
			_title = title;
			_loaded = false;
		}

		public Entity(int id, string title, SPList list)
			: this(id, title)
		{
			Validation.ArgumentNotNull(list, "list");
			_list = list;
			_web = list.Lists.Web;
		}

		public Entity(SPItemEventProperties eventProperties, SPWeb web)
			: this()
		{
			Validation.ArgumentNotNull(eventProperties, "eventProperties");
			var usedWeb = web ?? eventProperties.Web;
			Validation.ArgumentNotNull(usedWeb, "web");

			SPList list = usedWeb.Lists[eventProperties.ListId];
			var item = eventProperties.ListItem;
			// When a different web than the event's web is passed, the item is fetched again by
			// unique id through that web's list, since the event's item URL cannot be used in a
			// delete event.
			if (item != null && web != null && eventProperties.Web != web)
			{
				//fix when in delete event => eventProperties.listItem.Url is not valid => https://social.msdn.microsoft.com/Forums/sharepoint/en-US/57e3271b-d302-4aea-968d-e1fee53f9042/calling-website
				item = list.GetItemByUniqueId(item.UniqueId);
			}
			// Event constructors load eagerly, so the item may be null in an adding event and
			// field reads fall back to AfterProperties.
			Load(item, eventProperties, list, usedWeb);
		}

		public Entity(SPListItem listItem)
			: this()
		{
			Validation.ArgumentNotNull(listItem, "listItem");
			Load(listItem, null, listItem.ParentList, listItem.Web);
		}

		public Entity(SPItemEventProperties eventProperties, SPListItem listItem, SPWeb web)
			: this()
		{
			Validation.ArgumentNotNull(eventProperties, "eventProperties");
			// With no item, the web must be given, otherwise the list lookup throws.
			SPList list = listItem != null ? listItem.ParentList : web.Lists[eventProperties.ListId];

			Load(listItem, eventProperties, list, web ?? listItem.Web);
		}

		private void Load(SPListItem listItem, SPItemEventProperties eventProperties, SPList list, SPWeb web)
		{
			_id = listItem != null ? listItem.ID : 0;
			_listItem = listItem;
			_eventProperties = eventProperties;
			_list = list;
			_web = web;
			// Marks loaded before Initialize so that Initialize overrides may read fields without
			// looping back into LazyLoad.
			_loaded = true;

			Initialize();
		}

		#endregion

		#region initialization

		/// <summary>
		/// Lazy Loads the list item
		/// </summary>
		protected virtual void LazyLoad()
		{
			if (_loaded)
				return;
			if (_list == null || _web == null)
			{
				throw new InvalidOperationException("Entity was not set up correctly. Set _list and _web before initializing.");
			}
			// Fetches the item by the ID given to the constructor; this requires a positive ID and
			// throws if the item is gone.
			LazyLoad(_list.GetItemById(_id));
		}

		protected virtual void LazyLoad(SPListItem listItem)
		{
			if (_loaded)
				return;

			Validation.ArgumentNotNull(listItem, "listItem");
			_listItem = listItem;
			if (_list == null)
			{
				_list = listItem.ParentList;
			}
			if (_web == null)
			{
				_web = listItem.Web;
			}
			_loaded = true;

			Initialize();
		}

		protected virtual void LazyLoad(SPList list)
		{
			Validation.ArgumentNotNull(list, "list");
			_list = list;
			_web = list.Lists.Web;
			LazyLoad();
		}

		protected virtual void Initialize()
		{
			// Resets both caches; every load starts with no cached values and no modified fields.
			_fieldsCache = new Dictionary<string, Object>();
			_modifiedFields = new List<string>();
		}

		#endregion

		#region fields

		protected internal T Get<T>(string fieldName)
		{
			if (!_loaded)
			{
				LazyLoad();
			}

			// A cached value is converted like a read value, so a field set as one type (e.g. a
			// date written as ISO string) can be read back as another.
			if (_fieldsCache.ContainsKey(fieldName))
				return Zalvetra.at.SharePoint.Utils.Conversion.SafeCast<T>(_fieldsCache[fieldName]);

			Object value = null;
			// In a synchronous event, pending AfterProperties values win over the stored item, and
			// the stored item is read only when one exists.
			if (_eventProperties != null && _eventProperties.IsSynchronousEvent())
			{
				if (_eventProperties.AfterProperties[fieldName] != null)
				{
					value = _eventProperties.AfterProperties[fieldName];
				}
				else if (ListItem != null)
				{
					value = ListItem[fieldName];
				}
			}
			else
			{
				value = ListItem[fieldName];
			}
			T castedValue = Zalvetra.at.SharePoint.Utils.Conversion.SafeCast<T>(value);
			// Null results are cached too, so a field is read from the server at most once per
			// load.
			_fieldsCache.Add(fieldName, castedValue);
			return castedValue;
		}

		protected internal bool Set(string fieldName, DateTime value)
		{
			// Dates are written as ISO 8601 strings, the format list items and AfterProperties
			// accept.
			return Set(fieldName, SPUtility.CreateISO8601DateTimeFromSystemDateTime(value));
		}

		private void DoSet(string fieldName, Object value)
		{
			// In a deleting event AfterProperties is not used, so the value goes to the item
			// itself.
			if (_eventProperties != null && _eventProperties.IsSynchronousEvent() && _eventProperties.EventType != SPEventReceiverType.ItemDeleting)
			{
				// All values are stored as invariant-culture strings, so numbers and dates do not
				// depend on the thread culture.
				_eventProperties.AfterProperties[fieldName] = Convert.ToString(value, CultureInfo.InvariantCulture);
			}
			else
			{
				ListItem[fieldName] = Convert.ToString(value, CultureInfo.InvariantCulture);
			}
			// The cache keeps the original typed value, not the string written, so a later Get
			// sees what was set.
			_fieldsCache[fieldName] = value;
			if (!_modifiedFields.Contains(fieldName))
			{
				_modifiedFields.Add(fieldName);
			}
		}

		#endregion

		#region lookup fields

		#region get

		protected internal int GetLookupId(string fieldName)
		{
			SPFieldLookupValue lookupValue = new SPFieldLookupValue(Get<string>(fieldName));
			return lookupValue.LookupId;
		}

		protected internal TEntity GetLookup<TEntity>(string fieldName) where TEntity : IEntity
		{
			return GetLookup<TEntity>(fieldName, Get<SPFieldLookupValue>(fieldName));
		}

		protected internal TEntity GetLookup<TEntity>(string fieldName, SPFieldLookupValue lookupValue) where TEntity : IEntity
		{
			// A lookup id of 0 means the field is empty.
			if (lookupValue == null || lookupValue.LookupId == 0)
			{
				return default(TEntity);
			}

			// A cached entity is reused only while its id still matches the field, so a changed
			// lookup value is resolved again.
			if (LookupCache.ContainsKey(fieldName) &&
			    LookupCache[fieldName].Id == lookupValue.LookupId)
			{
				return (TEntity) LookupCache[fieldName];
			}

			SPList list = GetLookupList(fieldName);
			TEntity entity = ListItemMapper.GetEntity<TEntity>(lookupValue.LookupId, lookupValue.LookupValue, list);
			LookupCache[fieldName] = entity;
			return entity;
		}

		protected internal IEnumerable<TEntity> GetLookupItems<TEntity>(string fieldName) where TEntity : IEntity
		{
			Validation.ArgumentNotNullOrEmpty(fieldName, "fieldName");
			return GetLookupItems<TEntity>(fieldName, Get<SPFieldLookupValueCollection>(fieldName));
		}

		protected internal IEnumerable<TEntity> GetLookupItems<TEntity>(string fieldName, SPFieldLookupValueCollection lookupValues) where TEntity : IEntity
		{
			if (lookupValues == null || lookupValues.Count == 0) return new TEntity[] {};
			Validation.ArgumentNotNullOrEmpty(fieldName, "fieldName");
			// Unlike single lookups, this cache is not checked against the current values; it
			// stays until SetMultiLookups changes it or the entity is reloaded.
			if (MultiLookupCache.ContainsKey(fieldName))
			{
				return MultiLookupCache[fieldName].Cast<TEntity>();
			}

			SPList list = GetLookupList(fieldName);
			var result = new List<TEntity>();
			lookupValues.ForEach(lookupValue => result.Add(ListItemMapper.GetEntity<TEntity>(lookupValue.LookupId, lookupValue.LookupValue, list)));
			MultiLookupCache[fieldName] = result.Cast<IEntity>();
			return result;
		}

		private SPList GetLookupList(string fieldName)
		{
			// Uses the list fields when no item exists, as in an adding event.
			SPFieldCollection fields = ListItem != null ? ListItem.Fields : List.Fields;
			return GetLookupList(fields.GetFieldByInternalName(fieldName) as SPFieldLookup);
		}

		/// <summary>
		/// Gets the SPList from the lookup field.
		/// </summary>
		/// <param name="field">The lookup field from which the field is to be obtained.</param>
		/// <returns></returns>
		private SPList GetLookupList(SPFieldLookup field)
		{
			Validation.ArgumentNotNull(field, "field");
			Guid lookupWebId = field.LookupWebId;
			// Lookups into the same web use the current web without opening a new one.
			if (lookupWebId == _web.ID) return _web.Lists[new Guid(field.LookupList)];

			SPWeb lookupWeb;
			if (ListItem != null)
			{
				// The opened web is not disposed here, since the returned list belongs to it and
				// is used after this returns.
				lookupWeb = ListItem.Web.Site.OpenWeb(lookupWebId);
				return lookupWeb.Lists[new Guid(field.LookupList)];
			}
			// With no item, the site comes from the event properties, which must then be set; site
			// and web stay open for the returned list, too.
			SPSite lookupSite = new SPSite(_eventProperties.SiteId);
			lookupWeb = lookupSite.OpenWeb(lookupWebId);
			return lookupWeb.Lists[new Guid(field.LookupList)];
		}

		#endregion

		#region set

		protected internal void SetLookup<TEntity>(string fieldName, TEntity entity) where TEntity : IEntity
		{
			if (entity == null)
			{
				// Clearing a lookup writes an empty string and drops the cached entity.
				Set(fieldName, "");
				LookupCache.Remove(fieldName);
				return;
			}
			Set(fieldName, new SPFieldLookupValue(entity.Id, entity.Title));
			LookupCache[fieldName] = entity;
		}

		protected internal void SetMultiLookups<TEntity>(string fieldName, IEnumerable<TEntity> entities) where TEntity : IEntity
		{
			var lookupValues = new SPFieldLookupValueCollection();
			if (entities != null && entities.Count() > 0)
			{
				lookupValues.AddRange(entities.Select(e => new SPFieldLookupValue(e.Id, e.Title)));
				// The caller's sequence is cached as given; deferred queries will be evaluated
				// again on each read.
				MultiLookupCache[fieldName] = entities.Cast<IEntity>();
			}
			else
			{
				MultiLookupCache.Remove(fieldName);
			}
			// An empty collection is written when there are no entities, which clears the field.
			Set(fieldName, lookupValues);
		}

		#endregion

		#region inverse lookups

		protected internal IEnumerable<TEntity> GetInverseLookups<TEntity>(string listUrl, string lookupField)
			where TEntity : IEntity
		{
			return GetInverseLookups<TEntity>(listUrl, lookupField, SPViewScope.Default);
		}

		protected internal IEnumerable<TEntity> GetInverseLookups<TEntity>(string listUrl, string lookupField, SPViewScope scope)
			where TEntity : IEntity
		{
			Validation.ArgumentNotNullOrEmpty(listUrl, "listUrl");
			return GetInverseLookups<TEntity>(new ListRepository(listUrl, _web), lookupField, scope);
		}

		protected internal IEnumerable<TEntity> GetInverseLookups<TEntity>(ListRepository list, string lookupField)
			where TEntity : IEntity
		{
			return GetInverseLookups<TEntity>(list, lookupField, SPViewScope.Default);
		}

		protected internal IEnumerable<TEntity> GetInverseLookups<TEntity>(ListRepository list, string lookupField, SPViewScope scope)
			where TEntity : IEntity
		{
			Validation.ArgumentNotNullOrEmpty(lookupField, "lookupField");
			Validation.ArgumentNotNull(list, "list");

			// The key joins the source list's root folder URL and the lookup field, e.g.
			// "Inverse-Lists/Orders-Customer", so each list and field pair is cached separately.
			string inverseLookupKey = string.Format(INVERSE_LOOKUP_KEY, list.List.RootFolder.Url, lookupField);
			if (MultiLookupCache.ContainsKey(inverseLookupKey))
			{
				return MultiLookupCache[inverseLookupKey].Cast<TEntity>();
			}

			// Finds items in the other list whose lookup field points to this item's id.
			var lookupQuery = SpQueryBuilder.Scope(SpQueryBuilder.Where(new SPQuery(), SpQueryBuilder.EqLookup(lookupField, Id)), scope);
			IEnumerable<TEntity> entities = list.GetEntities<TEntity>(lookupQuery);

			// Add throws on a duplicate key; the check above prevents that within one thread.
			MultiLookupCache.Add(inverseLookupKey, entities.Cast<IEntity>());
			return entities;
		}

		#endregion

		#region user fields

		//FYI: https://technet.microsoft.com/en-us/library/cc263042.aspx

		protected SPPrincipal GetUserOrGroup(string fieldName)
		{
			SPFieldUserValue fieldValue = new SPFieldUserValue(_web, Get<String>(fieldName));
			return EnsureUser(fieldValue, _web);
		}

		protected IEnumerable<SPPrincipal> GetUserOrGroupMulti(string fieldName)
		{
			List<SPPrincipal> result = new List<SPPrincipal>();
			foreach (SPFieldUserValue fieldValue in new SPFieldUserValueCollection(_web, Get<String>(fieldName)))
			{
				SPPrincipal user = EnsureUser(fieldValue, _web);
				if (user != null) result.Add(user);
			}
			return result;
		}

		private SPPrincipal EnsureUser(SPFieldUserValue fieldValue, SPWeb web)
		{
			// Empty user fields yield null, which the multi-value reader skips.
			if (fieldValue == null || fieldValue.LookupValue == null) return null;
			Validation.ArgumentNotNull(web, "web");
			// A lookup id of -1 with a name means the account is not yet in the site collection;
			// it is added with elevated rights and then read from the site users.
			if (fieldValue.LookupId == -1 && !String.IsNullOrEmpty(fieldValue.LookupValue))
			{
				//user does not exist in site collection
				Permissions.RunWithElevatedPrivileges(web.Site.ID, web.ID, null,
					(SPWeb pWeb, SPListItem pItem) =>
					{
						pWeb.AllowUnsafeUpdates = true;
						pWeb.EnsureUser(fieldValue.LookupValue);
					});
				return web.SiteUsers[fieldValue.LookupValue];
			}
			// A value that is not a user is resolved as a site group by its name.
			return fieldValue.User ?? (SPPrincipal) web.SiteGroups[fieldValue.LookupValue];
		}

		protected void SetUserOrGroup(string fieldName, SPPrincipal principal)
		{
			// Null clears the field by writing an empty string.
			Set(fieldName, principal != null ? new SPFieldUserValue(_web, principal.ID, principal.Name).ToString() : String.Empty);
		}

		protected void SetUserOrGroupMulti(string fieldName, IEnumerable<SPPrincipal> principals)
		{
			if (principals == null)
			{
				// Null clears the field; an empty sequence also writes an empty collection string.
				Set(fieldName, String.Empty);
				return;
			}
			SPFieldUserValueCollection fieldValue = new SPFieldUserValueCollection();
			foreach (SPPrincipal principal in principals)
			{
				fieldValue.Add(new SPFieldUserValue(_web, principal.ID, principal.Name));
			}
			Set(fieldName, fieldValue.ToString());
		}

		#endregion

		#endregion

		#region entities

		public IEnumerable<IEntity> GetChildren()
		{
			return GetChildren(new SPQuery());
		}

		public IEnumerable<TEntity> GetChildren<TEntity>() where TEntity : IEntity
		{
			return GetChildren<TEntity>(new SPQuery());
		}

		public IEnumerable<TEntity> GetChildren<TEntity>(SPContentTypeId cTypeId) where TEntity : IEntity
		{
			return GetChildren<TEntity>(SpQueryBuilder.Where(new SPQuery(), SpQueryBuilder.IsContentType(cTypeId)));
		}

		public IEnumerable<TEntity> GetChildren<TEntity>(SPQuery query) where TEntity : IEntity
		{
			// Restricts the query to this item's folder, so the item must be a folder; the query
			// passed in is changed.
			query.Folder = ListItem.Folder;
			// The result is lazy; entities are mapped only while it is enumerated.
			return List.GetItems(query).Cast<SPListItem>().Select(l => ListItemMapper.GetEntity<TEntity>(l));
		}

		public IEnumerable<IEntity> GetChildren(SPQuery query)
		{
			query.Folder = ListItem.Folder;
			return List.GetItems(query).Cast<SPListItem>().Select(l => ListItemMapper.GetEntity(l, GetType().Assembly));
		}

		#endregion

		#region update/delete/recycle

		public virtual void Update()
		{
			Update(false);
		}

		public virtual void Update(bool enableEvents)
		{
			// Inside adding or updating events nothing is saved, because the values set already
			// went to AfterProperties.
			if (IsSynchronous && _eventProperties.EventType != SPEventReceiverType.ItemDeleting) return;
			try
			{
				// Event firing is turned back on in finally, even when the caller asked for events
				// during the save, so a failed save never leaves events disabled.
				EventReceiverTool.SetEventFiring(enableEvents);
				ListItem.Update();
			}
			finally
			{
				EventReceiverTool.EnableEventFiring();
			}
		}

		public virtual void SystemUpdate()
		{
			SystemUpdate(false);
		}

		public virtual void SystemUpdate(bool enableEvents)
		{
			SystemUpdate(enableEvents, false);
		}

		public virtual void SystemUpdate(bool enableEvents, bool incrementListItemVersion)
		{
			// Skipped in any synchronous event, including deleting, unlike Update, and after a
			// delete, when no item is left to save.
			if (IsSynchronous || ListItem == null) return;
			try
			{
				EventReceiverTool.SetEventFiring(enableEvents);
				ListItem.SystemUpdate(incrementListItemVersion);
			}
			finally
			{
				EventReceiverTool.EnableEventFiring();
			}
		}

		public virtual void Delete()
		{
			Delete(false);
		}

		public virtual void Delete(bool enableEvents)
		{
			Delete(false, enableEvents);
		}

		public virtual void Recycle()
		{
			Recycle(false);
		}

		public virtual void Recycle(bool enableEvents)
		{
			Delete(true, enableEvents);
		}

		private void Delete(bool moveToRecycleBin, bool enableEvents)
		{
			try
			{
				EventReceiverTool.SetEventFiring(enableEvents);
				// Recycle moves the item to the recycle bin; Delete removes it for good.
				if (moveToRecycleBin) ListItem.Recycle();
				else ListItem.Delete();
			}
			finally
			{
				EventReceiverTool.EnableEventFiring();
			}
		}

		#endregion

		/// <summary>
		/// Copies this item to another list.
		/// </summary>
		/// <typeparam name="TEntity">The type of the entity.</typeparam>
		/// <param name="destination">The destination list.</param>
		/// <returns>The copied entity.</returns>
		public TEntity CopyTo<TEntity>(IListRepository destination) where TEntity : IEntity
		{
			var copy = destination.Create<TEntity>(this.ContentTypeId);
			// Only writable fields of the new item that this item's list has too are copied;
			// attachments are skipped because they cannot be copied as a field value. The copy is
			// not saved here.
			foreach (var field in copy.ListItem.Fields.Cast<SPField>().Where(f => !f.ReadOnlyField))
			{
				if (field.InternalName == "Attachments" || !this.ListItem.Fields.ContainsField(field.InternalName)) continue;

				copy.ListItem[field.InternalName] = this.ListItem[field.InternalName];
			}
			return copy;
		}

		/// <summary>
		/// Runs the provided privileged code in an elevated security context and passes it a new
		/// copy of this entity.
		/// </summary>
		/// <typeparam name="TEntity">The type of the entity.</typeparam>
		/// <param name="privilegedCode">The privileged code.</param>
		public void RunWithElevatedPrivileges<TEntity>(Action<TEntity> privilegedCode)
		{
			// Both must be set because the elevated call opens the item by site, web, list and
			// item id.
			if (_web == null || _list == null)
			{
				throw new InvalidOperationException("You have to provide _list and _web first.");
			}

			// The callback gets a new entity loaded under elevated rights; this instance and its
			// cached values are not changed.
			Permissions.RunWithElevatedPrivileges(_web.Site.ID, _web.ID, _list.ID, Id, pItem => privilegedCode(ListItemMapper.GetEntity<TEntity>(pItem)));
		}
	}
}
