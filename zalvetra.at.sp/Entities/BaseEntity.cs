using System;
using System.Collections.Generic;
using System.Linq;
using zalvetra.at.sp.ListRepositories;
using zalvetra.at.sp.Tools;
using zalvetra.at.sp.ItemReceiver;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using zalvetra.at.sp.Security;
using System.Reflection;

namespace zalvetra.at.sp.Entities
{
    public abstract partial class BaseEntity : IEntity
    {
        #region Public Constants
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
        public const string SERVER_URL = "ServerUrl";
        #endregion

        #region Private fields
        // Lookup cache
        private Dictionary<string, IEntity> _lookupCache; // string fieldName
        private Dictionary<string, IEnumerable<IEntity>> _multiLookupCache; // string fieldName
        #endregion

        #region Protected fields
        // Related SPItem
        private readonly SPListItem _listItem;
        private SPListItem _parentItem;
        private readonly SPItemEventProperties _eventProperties;
        protected List<string> ModifiedFields
        { get { if (_modifiedFields == null) _modifiedFields = new List<string>(); return _modifiedFields; } }
        private List<string> _modifiedFields;
        #endregion

        #region Public properties
        public SPListItem ListItem
        {
            get { return _listItem; }
        }

        /// <summary>
        /// The ListItem's parent.
        /// Resolved dynamicaly based on the ListItem's URL.
        /// </summary>
        public SPListItem ParentItem
        {
            get
            {
                if (_parentItem == null)
                {
                    if (ListItem == null)
                        return null;
                    // An item URL without "/" has no folder above it inside the list.
                    if (!ListItem.Url.Contains("/"))
                        return null;
                    if (_web == null)
                        return null;
                    // The parent folder is the item URL without its last segment;
                    // "Lists/Tasks/F1/5_.000" gives "Lists/Tasks/F1".
                    SPFolder folder = _web.GetFolder(ListItem.Url.Substring(0, ListItem.Url.LastIndexOf("/")));
                    if (!folder.Exists)
                        return null;
                    // Only a found parent is cached; a null result is computed again on each read.
                    _parentItem = folder.Item;
                }
                return _parentItem;
            }
        }

        protected SPItemEventProperties EventProperties
        {
            get { return _eventProperties; }
        }

        protected bool IsSynchronous
        {
            // Synchronous events are the "-ing" events, where pending values live in
            // AfterProperties and not yet in the item.
            get { return EventProperties != null && EventProperties.IsSynchronousEvent(); }
        }

        /// <exception cref="FormatException">could not parse id.</exception>
        public int ID
        {
            get { return Get<int>(ID_); }
            set { Set(ID_, value); }
        }

        /// <exception cref="FormatException">could not parse id.</exception>
        public Guid Unique_ID
        {
            // Throws if the stored value is not a GUID string.
            get { return new Guid(Get<string>(UNIQUE_ID)); }
            set { Set(UNIQUE_ID, value); }
        }

        public string FSObjType
        {
            get { return Get<string>(FSOBJTYPE); }
        }

        // may be of ContentType User or Group
        public SPUser Author
        {
            get { return (SPUser)this.GetUserOrGroup(AUTHOR); }
            set { this.SetUserOrGroup(AUTHOR, value); }
        }

        // may be of ContentType User or Group
        public SPUser Editor
        {
            get { return (SPUser)this.GetUserOrGroup(EDITOR); }
            set { this.SetUserOrGroup(EDITOR, value); }
        }

        public SPContentTypeId ContentTypeId
        {
            get
            {
                // Items outside the content-type collection carry no ContentTypeId, so the list's
                // first content type stands in.
                String s = Get<string>(CONTENTTYPEID);
                if (String.IsNullOrEmpty(s))
                { // Not part of the collection (perhaps /Forms/webpart.aspx)
                    return List.ContentTypes[0].Id;
                }
                else
                {
                    return new SPContentTypeId(s);
                }
            }
            set { Set(CONTENTTYPEID, value.ToString()); }
        }

        public string ContentType
        {
            get { return Get<string>(CONTENTTYPE); }
            set { Set(CONTENTTYPE, value); }
        }

        /// <summary>
        /// Gets or sets the title.
        /// </summary>
        public string Title
        {
            get { return Get<string>(TITLE); }
            set { Set(TITLE, value); }
        }

        public string FileLeafRef
        {
            get { return Get<string>(FILELEAFREF); }
        }

        public string ServerRelativeUrl
        {
            get { return Get<string>(SERVER_URL); }
        }


        /// <summary>
        /// Gets the list.
        /// </summary>
        public SPList List
        {
            get
            {
                if (_list == null)
                    _list = GetList();
                return _list;
            }
        }
        private SPList _list;

        public IRepository ListRepository
        {
            get
            {
                if (_repository == null)
                    _repository = new Repository(List.ID, _web);
                return _repository;
            }
        }
        private IRepository _repository;

        private SPWeb _web;

        protected SPWeb Web
        {
            get { return _web; }
        }

        #endregion
        #region Constructors
        protected BaseEntity()
        {
            _lookupCache = new Dictionary<string, IEntity>();
            _multiLookupCache = new Dictionary<string, IEnumerable<IEntity>>();
        }

        public BaseEntity(SPWeb web, SPItemEventProperties eventProperties)
            : this()
        {
            _eventProperties = eventProperties;
            // In some events the list item is null, so other members fall back to the event's list
            // id.
            _listItem = eventProperties.ListItem;
            _web = web;
            _list = GetList();
        }

        public BaseEntity(SPListItem listItem)
            : this()
        {
            _listItem = listItem;
            _web = ListItem.Web;
            _list = GetList();
        }

        public BaseEntity(SPWeb web, SPItemEventProperties eventPropeties, SPListItem listItem)
            : this()
        {
            _eventProperties = eventPropeties;
            // An explicit item takes precedence; the web comes from the argument, then the item,
            // then the event.
            _listItem = listItem ?? eventPropeties.ListItem;
            _web = web != null ? web : _listItem != null ? _listItem.Web : eventPropeties.Web;
            _list = GetList();
        }
        #endregion
        #region Public methods
        #region Basic CMS-Functions (Updating, Deleting)

        /// <summary>
        /// Updates this instance.
        /// </summary>
        public virtual void Update()
        {
            this.Update(false);
        }

        /// <summary>
        /// Updates this instance.
        /// </summary>
        public virtual void Update(bool enableEvents)
        {
            ToolEventReceiver toolEventReceiver = new ToolEventReceiver();
            // During a synchronous event the item is saved by the platform itself, so Update only
            // writes directly when there is no synchronous event, or when the event is
            // ItemDeleting, where AfterProperties are not used.
            if (!this.IsSynchronous || (this._eventProperties.EventType == SPEventReceiverType.ItemDeleting))
            {
                try
                {
                    if (enableEvents)
                        toolEventReceiver.EnableEventFiring();
                    else
                        toolEventReceiver.DisableEventFiring();

                    this.ListItem.Update();
                }
                finally
                {
                    // Event firing is always re-enabled, even if the update throws, so one
                    // suppressed save never leaves events off for later work on the same thread.
                    toolEventReceiver.EnableEventFiring();
                }
            }
        }

        public virtual void SystemUpdate()
        {
            this.SystemUpdate(false);
        }

        public virtual void SystemUpdate(bool enableEvents)
        {
            this.SystemUpdate(enableEvents, false);
        }

        public virtual void SystemUpdate(bool enableEvents, bool incrementListItemVersion)
        {
            ToolEventReceiver toolEventReceiver = new ToolEventReceiver();
            // Unlike Update, SystemUpdate never writes during any synchronous event, including
            // ItemDeleting.
            if (!this.IsSynchronous)
            {
                try
                {
                    if (enableEvents)
                        toolEventReceiver.EnableEventFiring();
                    else
                        toolEventReceiver.DisableEventFiring();

                    this.ListItem.SystemUpdate(incrementListItemVersion);
                }
                finally
                {
                    toolEventReceiver.EnableEventFiring();
                }
            }

        }

        /// <summary>
        /// Deletes this instance.
        /// </summary>
        public virtual void Delete()
        {
            this.Delete(false);
        }

        /// <summary>
        /// Deletes this instance.
        /// </summary>
        public virtual void Delete(bool enableEvents)
        {
            this.Delete(false, enableEvents);
        }

        /// <summary>
        /// Recycles this instance.
        /// </summary>
        public virtual void Recycle()
        {
            this.Recycle(false);
        }

        /// <summary>
        /// Recycles this instance.
        /// </summary>
        public virtual void Recycle(bool enableEvents)
        {
            this.Delete(true, enableEvents);
        }

        private void Delete(bool moveToRecycleBin, bool enableEvents)
        {
            ToolEventReceiver toolEventReceiver = new ToolEventReceiver();
            try
            {
                if (enableEvents)
                    toolEventReceiver.EnableEventFiring();
                else
                    toolEventReceiver.DisableEventFiring();

                if (moveToRecycleBin)
                    this.ListItem.Recycle();
                else
                    this.ListItem.Delete();
            }
            finally
            {
                // Events are re-enabled whether the delete or recycle succeeds or fails.
                toolEventReceiver.EnableEventFiring();
            }
        }
        #endregion
        #region Standard field accessors (getters and setters)
        /// <summary>
        /// Get a raw field value (not a lookup!).
        /// </summary>
        /// <typeparam name="TField">typeof(field)</typeparam>
        /// <param name="fieldName">name of the field in the item</param>
        /// <returns>field value</returns>
        protected TField Get<TField>(string fieldName)
        {
            object val = null;
            if (IsSynchronous)
            {
                // In a synchronous event the pending AfterProperties value wins over the stored
                // item value; the stored value is only the fallback when no new value was posted.
                if (EventProperties != null && EventProperties.AfterProperties[fieldName] != null)
                    val = EventProperties.AfterProperties[fieldName];
                else if (ListItem != null)
                    val = ListItem[fieldName];
                // Attention: there is no result for PathInQueryString recycle ("AfterUrl")
                if (fieldName == FILELEAFREF && !String.IsNullOrEmpty(EventProperties.AfterUrl))
                {
                    String afterUrl = EventProperties.AfterUrl;
                    if (afterUrl.Contains("/"))
                        afterUrl = afterUrl.Substring(afterUrl.LastIndexOf("/") + 1);
                    val = afterUrl;
                }
            }
            else
            {
                val = ListItem[fieldName];
            }

            return Conversion.SafeCast<TField>(val);
        }

        /// <summary>
        /// Set a raw field value (for DateTimeFields).
        /// </summary>
        /// <param name="fieldName">name of the field in the item</param>
        /// <param name="value">value to be assigned to the field</param>
        protected bool Set(string fieldName, DateTime value)
        {
            bool changed = true;
            // Change detection compares against the pending AfterProperties value first, because
            // that is what will be saved; an empty pending string counts as "no date", so only a
            // non-MinValue date is a change.
            if (IsSynchronous && EventProperties.AfterProperties[fieldName] != null)
            {
                if (String.IsNullOrEmpty(Convert.ToString(EventProperties.AfterProperties[fieldName])))
                    changed = (value != DateTime.MinValue);
                else
                    changed = (value != SPUtility.CreateDateTimeFromISO8601DateTimeString(Convert.ToString(EventProperties.AfterProperties[fieldName])));
            }
            else if (ListItem != null)
                changed = (value != Convert.ToDateTime(ListItem[fieldName]));

            if (changed)
            {
                // AfterProperties expect ISO 8601 strings, while the item indexer takes a
                // DateTime; DateTime.MinValue is the marker for clearing the field and is written
                // as null in both cases.
                if (IsSynchronous)
                    this.SetInternal(fieldName, value == DateTime.MinValue ? null : SPUtility.CreateISO8601DateTimeFromSystemDateTime(value));
                else
                    this.SetInternal(fieldName, value == DateTime.MinValue ? null : (object)value);
            }

            return changed;
        }
        #endregion
        #region Single-lookup accessors (getters and setters)

        /// <summary>
        /// Gets the lookup internal id only.
        /// </summary>
        /// <param name="fieldName">Name of the field.</param>
        /// <returns></returns>
        protected int GetLookupId(string fieldName)
        {
            return new SPFieldLookupValue(Get<string>(fieldName)).LookupId;
        }

        /// <summary>
        /// Sets the lookup id.
        /// </summary>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="value">The value.</param>
        protected void SetLookupId(string fieldName, int value)
        {
            this.Set(fieldName, new SPFieldLookupValue(value, string.Empty));

        }

        /// <summary>
        /// Resolves the lookup and returns an instance of the specified entity.
        /// </summary>
        /// <typeparam name="TEntity">The type of the target entity.</typeparam>
        /// <param name="fieldName">Name of the lookup field.</param>
        /// <returns>instance of target entity</returns>
        protected TEntity GetLookup<TEntity>(string fieldName) where TEntity : IEntity, new()
        {
            return GetLookup<TEntity>(fieldName, this.GetLookupId(fieldName));
        }

        /// <summary>
        /// Resolves the lookup and returns an instance of the specified entity.
        /// </summary>
        /// <typeparam name="TEntity">The type of the target entity.</typeparam>
        /// <param name="fieldName">Name of the lookup field.</param>
        /// <param name="id">ID of the lookup</param>
        /// <returns>instance of target entity</returns>
        protected TEntity GetLookup<TEntity>(string fieldName, int id) where TEntity : IEntity, new()
        {
            // A lookup id of 0 means the field is empty, so there is nothing to resolve.
            if (id == 0)
            {
                return default(TEntity);
            }

            // Lookup cache
            // fieldName differentiates between GetLookup and GetInverseLookup
            if (_lookupCache.ContainsKey(fieldName) && _lookupCache[fieldName].ID == id)
                return (TEntity)_lookupCache[fieldName];

            SPListItem itm = null;

            try
            {
                itm = this.GetLookupItem(fieldName, id);
            }
            catch
            {
                itm = null;
            }

            if (itm != null)
            {
                TEntity entity = BaseEntity.GetEntity<TEntity>(itm);
                _lookupCache[fieldName] = entity;
                return entity;
            }
            else
            {
                return default(TEntity);
            }
        }

        /// <summary>
        /// Resolves the lookup and returns an instance of the specified entity.
        /// This method is used to find the Entity in a different SPList (inverse lookup)
        /// </summary>
        /// <typeparam name="TEntity">The type of the target entity.</typeparam>
        /// <param name="listUrl">URL of list holding the lookup field to this item</param>
        /// <param name="lookupField">name of the lookup field</param>
        /// <returns>instance of target entity</returns>
        /// <remarks>
        /// The query is based on ID (integer).
        /// To avoid complications the list-url should not be changed after the first query.
        /// </remarks>
        protected TEntity GetInverseLookup<TEntity>(string listUrl, string lookupField) where TEntity : IEntity, new()
        {
            // Lookup cache: fieldName differentiates between GetLookup and GetInverseLookup
            if (_lookupCache.ContainsKey(String.Format(BaseEntity.INVERSE_LOOKUP_KEY, listUrl, lookupField)))
                return (TEntity)_lookupCache[String.Format(BaseEntity.INVERSE_LOOKUP_KEY, listUrl, lookupField)];

            // Query list for referring item
            SPQuery query = new SPQuery();
            query = QueryBuilder.Where(query, QueryBuilder.EqLookup(lookupField, this.ID));
            // Only the first referring item is wanted, so the query asks for at most one row.
            query.RowLimit = 1;

            TEntity entity = Repository.Get(listUrl, _web).GetEntities<TEntity>(query).FirstOrDefault();

            // Rebuild cache
            _lookupCache.Add(String.Format(BaseEntity.INVERSE_LOOKUP_KEY, listUrl, lookupField), entity);

            return entity;
        }
        #endregion
        #region Multi-lookup accessors (getters, setters)

        /// <summary>
        /// Resolves an inverse multilookup relation.
        /// </summary>
        /// <typeparam name="TEntity">The type of the entity.</typeparam>
        /// <param name="listUrl">The list.</param>
        /// <param name="lookupField">The lookup field.</param>
        /// <returns></returns>
        protected IEnumerable<TEntity> GetInverseMultiLookup<TEntity>(string listUrl, string lookupField) where TEntity : IEntity, new()
        {
            // Lookup cache: fieldName differentiates between GetLookup and GetInverseLookup
            if (_multiLookupCache.ContainsKey(String.Format(BaseEntity.INVERSE_LOOKUP_KEY, listUrl, lookupField)))
                return _multiLookupCache[String.Format(BaseEntity.INVERSE_LOOKUP_KEY, listUrl, lookupField)].Cast<TEntity>();

            // The repository result is stored as is; if it is a lazy sequence it may be evaluated
            // again on each later read from the cache.
            var entities = Repository.Get(listUrl, _web).GetEntities<TEntity>(QueryBuilder.Where(new SPQuery(), QueryBuilder.EqLookup(lookupField, this.ID)));

            // Rebuild cache
            _multiLookupCache.Add(String.Format(BaseEntity.INVERSE_LOOKUP_KEY, listUrl, lookupField), entities.Cast<IEntity>());

            return entities;
        }

        /// <summary>
        /// Retrieves a list of IDs for the items referenced in a multi-lookup field value.
        /// </summary>
        /// <param name="fieldName">Name of the multi-lookup field.</param>
        /// <returns></returns>
        protected IEnumerable<int> GetMultiLookupIds(string fieldName)
        {
            // An empty or null field string yields an empty sequence of ids.
            return new SPFieldLookupValueCollection(Get<string>(fieldName)).Select(lv => lv.LookupId);
        }

        /// <summary>
        /// Retrieves a list of per ID referenced entities for their corresponding lookup-entities.
        /// </summary>
        /// <typeparam name="TEntity">The type of the entities.</typeparam>
        /// <param name="fieldName">Name of the lookup field.</param>
        /// <returns></returns>
        protected IEnumerable<TEntity> GetMultiLookups<TEntity>(string fieldName) where TEntity : IEntity, new()
        {
            return this.GetMultiLookups<TEntity>(fieldName, this.GetMultiLookupIds(fieldName));
        }

        /// <summary>
        /// Retrieves a list of per ID referenced entities for their corresponding lookup-entities.
        /// </summary>
        /// <typeparam name="TEntity">The type of the entities.</typeparam>
        /// <param name="fieldName">Name of the lookup field.</param>
        /// <param name="ids">The IDs of the referenced items.</param>
        /// <returns></returns>
        protected IEnumerable<TEntity> GetMultiLookups<TEntity>(string fieldName, IEnumerable<int> ids) where TEntity : IEntity, new()
        {
            // Lookup cache
            if (_multiLookupCache.ContainsKey(fieldName) &&
                _multiLookupCache[fieldName].Count() == ids.Count() &&
                _multiLookupCache[fieldName].All(e => ids.Contains(e.ID)))
                return _multiLookupCache[fieldName].Cast<TEntity>();

            var entities = this.GetLookupItems<TEntity>(fieldName, ids);

            _multiLookupCache[fieldName] = entities.Cast<IEntity>();

            return entities;
        }
        #endregion
        #region User lookup field accessors (getter and setter) and elevated privileges user add

        /// <summary>
        /// Resolves the lookup and returns an instance matching the value
        /// </summary>
        /// <param name="fieldName">Name of the lookup field.</param>
        /// <returns>instance of target entity</returns>
        protected SPPrincipal GetUserOrGroup(String fieldName)
        {
            SPFieldUserValue fUserValue = new SPFieldUserValue(_web, Get<string>(fieldName));
            return EnsureUser(_web, fUserValue);
        }

        /// <summary>
        /// Resolves the lookup and returns a list of instances matching the values
        /// </summary>
        /// <param name="fieldName">Name of the lookup field.</param>
        /// <returns>instance of target entity</returns>
        protected IEnumerable<SPPrincipal> GetUserOrGroupMulti(String fieldName)
        {
            List<SPPrincipal> principals = new List<SPPrincipal>();

            foreach (SPFieldUserValue fUserValue in new SPFieldUserValueCollection(_web, Get<string>(fieldName)))
            {
                SPPrincipal principal = EnsureUser(_web, fUserValue);
                if (principal != null)
                    principals.Add(principal);
            }
            return principals;
        }

        private SPPrincipal EnsureUser(SPWeb web, SPFieldUserValue fieldValue)
        {
            ElevatedPrivilegesDelegate addUserToWebDelegate = null;
            // An empty user field has no lookup value and resolves to null.
            if (fieldValue == null || fieldValue.LookupValue == null)
            {
                return null;
            }
            // Attempt to "ensure" user because all users in domain may not be cached on current web server, depending on SPPolicy.
            if (fieldValue.LookupId == -1 && !String.IsNullOrEmpty(fieldValue.LookupValue))
            {
                Guid websiteGuid = web.Site.ID;
                Guid webGuid = web.ID;
                if (addUserToWebDelegate == null)
                {
                    addUserToWebDelegate =
                        delegate(SPWeb pWeb, SPListItem item)
                            {
                                pWeb.AllowUnsafeUpdates = true;
                                pWeb.EnsureUser(fieldValue.LookupValue);
                            };
                }
                Permissions.RunWithElevatedPrivileges(websiteGuid, webGuid, null, addUserToWebDelegate);
                return web.SiteUsers[fieldValue.LookupValue];
            }

            // A user field value that is not a user is taken to be a group and looked up by name
            // in the site groups.
            if (fieldValue.User == null)
            {
                return web.SiteGroups[fieldValue.LookupValue];
            }

            return fieldValue.User;
        }
        #endregion
        #region Child item accessors

        /// <summary>
        /// Gets the entities that reference this entity and match a certain content type.
        /// </summary>
        /// <typeparam name="TEntity">The type of the entity.</typeparam>
        /// <returns></returns>
        public IEnumerable<TEntity> GetChildren<TEntity>() where TEntity : IEntity, new()
        {
            return GetChildren<TEntity>(new SPQuery());
        }

        /// <summary>
        /// Gets the entities that reference this entity and match a certain content type.
        /// </summary>
        /// <typeparam name="TEntity">The type of the entity.</typeparam>
        /// <param name="cTypeId">The content type id.</param>
        /// <returns></returns>
        public IEnumerable<TEntity> GetChildren<TEntity>(SPContentTypeId cTypeId) where TEntity : IEntity, new()
        {
            return GetChildren<TEntity>(QueryBuilder.Where(new SPQuery(), QueryBuilder.IsContentType(cTypeId)));
        }

        /// <summary>
        /// Gets the entities that reference this entity and match a certain filter query.
        /// </summary>
        /// <typeparam name="TEntity">The type of the query.</typeparam>
        /// <param name="query">The query to be filtered by.</param>
        /// <returns></returns>
        public IEnumerable<TEntity> GetChildren<TEntity>(SPQuery query) where TEntity : IEntity, new()
        {
            // Restricting the query to this item's folder is what makes the results children; the
            // query object passed in is changed by this.
            query.Folder = ListItem.Folder;
            return List.GetItems(query).Cast<SPListItem>().Select(l => BaseEntity.GetEntity<TEntity>(l));
        }
        #endregion
        #region Lookup mutators

        /// <summary>
        /// Incrementals the lookup update.
        /// </summary>
        /// <typeparam name="TEntity">The type of the entity.</typeparam>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="entity">The entity.</param>
        protected void SetLookup<TEntity>(string fieldName, TEntity entity) where TEntity : IEntity
        {
            if (entity == null)
            {
                // Clearing writes an empty string and drops the cache entry so the next read does
                // not return the old entity.
                this.SetInternal(fieldName, "");
                _lookupCache.Remove(fieldName);
                return;
            }

            this.SetInternal(fieldName, new SPFieldLookupValue(entity.ID, entity.Title));
            // The cache is filled with the assigned entity, so a following GetLookup with the same
            // ID returns it without a query.
            _lookupCache[fieldName] = entity;
        }

        /// <summary>
        /// Sets all multi lookups by a given collection of entities.
        /// </summary>
        /// <typeparam name="TEntity">The type of the entities.</typeparam>
        /// <param name="fieldName">Name of the multi lookup field.</param>
        /// <param name="entities">The collection of entities.</param>
        protected void SetMultiLookups<TEntity>(string fieldName, IEnumerable<TEntity> entities) where TEntity : IEntity
        {
            SPFieldLookupValueCollection lValues = new SPFieldLookupValueCollection();
            // An empty or null collection writes an empty value collection, which clears the
            // field.
            if (entities != null && entities.Count() > 0)
            {
                lValues.AddRange(entities.Select(e => new SPFieldLookupValue(e.ID, e.Title)));
                _multiLookupCache[fieldName] = entities.Cast<IEntity>();
            }
            else
            {
                _multiLookupCache.Remove(fieldName);
            }
            SetInternal(fieldName, lValues);
        }

        /// <summary>
        /// Sets the specified field with the specified user. The user must be an already existing principal.
        /// </summary>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="principal">The user.</param>
        protected void SetUserOrGroup(string fieldName, SPPrincipal principal)
        {
            // A null principal clears the field by writing an empty string.
            Set(fieldName, principal != null ? new SPFieldUserValue(_web, principal.ID, principal.Name).ToString() : string.Empty);
        }

        /// <summary>
        /// Sets the specified field with the specified users.
        /// </summary>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="principals">The users.</param>
        protected void SetUserOrGroupMulti(string fieldName, IEnumerable<SPPrincipal> principals)
        {
            // A null collection clears the field; an empty collection writes the string of an
            // empty value collection.
            if (principals == null)
            {
                Set(fieldName, string.Empty);
                return;
            }
            SPFieldUserValueCollection uvCollection = new SPFieldUserValueCollection();

            foreach (SPPrincipal principal in principals)
            {
                uvCollection.Add(new SPFieldUserValue(_web, principal.ID, principal.Name));
            }
            Set(fieldName, uvCollection.ToString());
        }
        #endregion
        #endregion

        #region Private methods
        private SPListItem GetLookupItem(string fieldName, int id)
        {
            SPFieldCollection fields;

            if (ListItem != null)
            {
                fields = ListItem.Fields;
                return GetLookupItem(fields.GetFieldByInternalName(fieldName) as SPFieldLookup, id);
            }
            else
            {
                fields = _web.Lists[EventProperties.ListId].Fields;
                return GetLookupItem(fields.GetFieldByInternalName(fieldName) as SPFieldLookup, id);
            }
        }

        private SPListItem GetLookupItem(SPFieldLookup field, int id)
        {
            if (field == null)
                throw new ArgumentException("Field is not a lookup field", "fieldIntName");

            var lookupWeb = field.LookupWebId;

            // A lookup target in the current web uses that web directly; any other web is opened
            // here from the entity's own site and not disposed, since the returned item keeps
            // using it: that site closes it when it is disposed itself.
            if (lookupWeb == _web.ID)
            {
                return GetLookupItem(_web, field.LookupList, id);
            }
            else
            {
                if (ListItem != null)
                {
                    var lookupListWeb = ListItem.Web.Site.OpenWeb(lookupWeb);
                    return GetLookupItem(lookupListWeb, field.LookupList, id);
                }
                else
                {
                    // Without a list item the web is opened from the site of the entity's web.
                    var lookupListWeb = _web.Site.OpenWeb(lookupWeb);
                    return GetLookupItem(lookupListWeb, field.LookupList, id);
                }
            }
        }

        /// <summary>
        /// LookupList holds the target list id as a GUID string.
        /// </summary>
        private SPListItem GetLookupItem(SPWeb lookupListWeb, string lookupListId, int id)
        {
            return lookupListWeb.Lists[new Guid(lookupListId)].GetItemById(id);
        }

        protected IEnumerable<TEntity> GetLookupItems<TEntity>(string fieldName, IEnumerable<int> ids) where TEntity : IEntity, new()
        {
            SPFieldCollection fields;

            if (ListItem != null)
            {
                fields = ListItem.Fields;
                return GetLookupItems<TEntity>(fields.GetFieldByInternalName(fieldName) as SPFieldLookup, ids);
            }
            else
            {
                // The web opened from the event properties is disposed as soon as the fields are
                // read.
                using (var web = EventProperties.OpenWeb())
                {
                    fields = web.Lists[EventProperties.ListId].Fields;
                    return GetLookupItems<TEntity>(fields.GetFieldByInternalName(fieldName) as SPFieldLookup, ids);
                }
            }
        }

        protected IEnumerable<TEntity> GetLookupItems<TEntity>(SPFieldLookup field, IEnumerable<int> ids) where TEntity : IEntity, new()
        {
            if (field == null)
                throw new ArgumentException("Field is not a lookup field", "fieldIntName");

            var lookupWeb = field.LookupWebId;

            // The lookup web is always opened here, even when it is the current web, from the
            // entity's own site; it is not disposed, since the entities built from its items keep
            // using it: that site closes it when it is disposed itself.
            if (ListItem != null)
            {
                var lookupListWeb = ListItem.Web.Site.OpenWeb(lookupWeb);
                return GetLookupItems<TEntity>(lookupListWeb, field.LookupList, ids);
            }
            else
            {
                var lookupListWeb = _web.Site.OpenWeb(lookupWeb);
                return GetLookupItems<TEntity>(lookupListWeb, field.LookupList, ids);
            }
        }

        private IEnumerable<TEntity> GetLookupItems<TEntity>(SPWeb lookupListWeb, string lookupListId, IEnumerable<int> ids) where TEntity : IEntity, new()
        {
            List<TEntity> lookups = new List<TEntity>();
            var list = lookupListWeb.Lists[new Guid(lookupListId)];
            // Entities are built in the order of the ids given; an id with no item makes
            // GetItemById throw, so the whole call fails.
            foreach (int id in ids)
            {
                lookups.Add(GetEntity<TEntity>(list.GetItemById(id)));
            }
            return lookups;
        }

        private void SetInternal(string fieldName, object value)
        {
            // In a synchronous event, other than ItemDeleting, values go into AfterProperties so
            // the platform saves them with the pending change; otherwise they are written to the
            // item and need a later Update or SystemUpdate.
            if (IsSynchronous && this._eventProperties.EventType != SPEventReceiverType.ItemDeleting)
            {
                // A multi-lookup collection is stored in AfterProperties as its string form, while
                // other values are stored as they are.
                if (!(value is SPFieldLookupValueCollection))
                    this._eventProperties.AfterProperties[fieldName] = value;
                else
                    this._eventProperties.AfterProperties[fieldName] = value.ToString();
            }
            else
            {
                ListItem[fieldName] = value;
            }

            // Each field name is recorded once, however often it is set.
            if (!ModifiedFields.Contains(fieldName))
                ModifiedFields.Add(fieldName);
        }

        private SPList GetList()
        {
            // Item-based entities take the list from the item; event-based entities without an
            // item need the event's list id and a web.
            return (ListItem != null) ? ListItem.ParentList : _web.Lists[_eventProperties.ListId];
        }
        #endregion

        #region Static methods
        /// <summary>Creates an entity of a specified type.</summary>
        /// <typeparam name="TEntity">Entity class</typeparam>
        /// <param name="listItem">Raw SPListItem related to the entity instance</param>
        /// <returns>Instance of the entity</returns>
        public static TEntity GetEntity<TEntity>(SPListItem listItem) where TEntity : IEntity, new()
        {
            // Needs a public constructor taking an SPListItem; the new() constraint alone does not
            // provide it, so a missing constructor fails at run time.
            return (TEntity)Activator.CreateInstance(typeof(TEntity), new object[] { listItem });
        }

        /// <summary>Creates an entity of a specified type.</summary>
        /// <typeparam name="TEntity">Entity class</typeparam>
        /// <param name="web">The specified web.</param>
        /// <param name="eventProperties">The SPItemEventProperties.</param>
        /// <returns>The Entity.</returns>
        public static TEntity GetEntity<TEntity>(SPWeb web, SPItemEventProperties eventProperties) where TEntity : IEntity, new()
        {
            return (TEntity)Activator.CreateInstance(typeof(TEntity), new object[] { web, eventProperties });
        }

        public static IEntity GetEntity(SPListItem listItem, Assembly assembly)
        {
            return (IEntity)Activator.CreateInstance(GetEntityType(listItem.ContentType.Id, assembly), new object[] { listItem });
        }

        public static IEntity GetEntity(SPWeb web, SPItemEventProperties eventProperties)
        {
            SPContentTypeId ctypeid = SPContentTypeId.Empty;
            if (eventProperties.ListItem != null)
            {
                // The item and its web belong to the platform and stay in use by the entity, so
                // the web is not disposed here.
                ctypeid = eventProperties.ListItem.ContentType.Id;
            }
            else if (eventProperties.AfterProperties[CONTENTTYPEID] != null)
            {
                ctypeid = new SPContentTypeId(eventProperties.AfterProperties[CONTENTTYPEID].ToString());
            }

            // An empty id is handled here, so items outside the collection use the list's first
            // content type.
            if (ctypeid.IsParentOf(SPContentTypeId.Empty))
            { // Not part of the collection (perhaps /Forms/webpart.aspx)
                ctypeid = web.Lists[eventProperties.ListId].ContentTypes[0].Id;
            }

            Assembly assembly;
            try
            {
                // ReceiverData must hold the assembly name of the receiver that maps content types
                // to entity classes.
                assembly = Assembly.Load(new AssemblyName(eventProperties.ReceiverData));
            }
            catch (Exception e)
            {
                throw new ArgumentException(Resources.ErrorMissingAssemblyInReceiverData, e);
            }

            return (IEntity)Activator.CreateInstance(GetEntityType(ctypeid, assembly), new object[] { web, eventProperties });
        }

        internal static IEntity GetEntity(SPWeb web, SPItemEventProperties eventProperties, SPListItem listItem)
        {
            SPContentTypeId ctypeid = SPContentTypeId.Empty;
            if (listItem != null || eventProperties.ListItem != null)
            {
                // The item's web is the caller's or the platform's and the entity keeps using it,
                // so it is not disposed here.
                ctypeid = (listItem ?? eventProperties.ListItem).ContentType.Id;
            }
            else if (eventProperties.AfterProperties[CONTENTTYPEID] != null)
            {
                ctypeid = new SPContentTypeId(eventProperties.AfterProperties[CONTENTTYPEID].ToString());
            }

            if (ctypeid.IsParentOf(SPContentTypeId.Empty))
            { // Not part of the collection (perhaps /Forms/webpart.aspx)
                ctypeid = web.Lists[eventProperties.ListId].ContentTypes[0].Id;
            }

            Assembly assembly;
            try
            {
                assembly = Assembly.Load(new AssemblyName(eventProperties.ReceiverData));
            }
            catch
            {
                throw new ArgumentException(Resources.ErrorMissingAssemblyInReceiverData);
            }
            return (IEntity)Activator.CreateInstance(GetEntityType(ctypeid, assembly), new object[] { web, eventProperties, listItem });
        }

        // Provides a mapping between all entities and their content types
        protected static Type GetEntityType(SPContentTypeId contentTypeId, Assembly assembly)
        {
            // An empty content type id maps to no type, so Activator fails for the caller.
            if (contentTypeId == SPContentTypeId.Empty)
            {
                return null;
            }

            // Event receivers on several request threads may build the map at once, so it is read
            // and built under a lock.
            lock (_contentTypesToEntityLock)
            {
                // An empty map is rebuilt as a new map, dropping nothing of value.
                if (_contentTypesToEntity == null || _contentTypesToEntity.Count == 0)
                {
                    _contentTypesToEntity = new Dictionary<Assembly, Dictionary<SPContentTypeId, Type>>();
                }

                if (!_contentTypesToEntity.ContainsKey(assembly))
                {
                    Dictionary<SPContentTypeId, Type> contentTypesEntitiesMapping = new Dictionary<SPContentTypeId, Type>();
                    foreach (Type type in assembly.GetTypes())
                    {
                        List<object> attributes = type.GetCustomAttributes(typeof(ContentTypeAttribute), false).ToList();
                        attributes.ForEach(
                            ca => {
                                // Two classes declaring the same content type id make Add throw, and
                                // the assembly is then not cached.
                                contentTypesEntitiesMapping.Add((ca as ContentTypeAttribute).ContentTypeId, type); 
                            }
                        );

                    }

                    _contentTypesToEntity.Add(assembly, contentTypesEntitiesMapping);
                }

                // The first mapped id that is a parent of the given one wins; dictionary order is not
                // defined, so overlapping ids may map either way.
                foreach (SPContentTypeId cTypeId in _contentTypesToEntity[assembly].Keys)
                {
                    if (cTypeId.IsParentOf(contentTypeId))
                    {
                        return _contentTypesToEntity[assembly][cTypeId];
                    }
                }
            }

            // Content types with no mapped class fall back to DummyEntity.
            return typeof(DummyEntity);
        }

        private static Dictionary<Assembly, Dictionary<SPContentTypeId, Type>> _contentTypesToEntity;
        private static readonly object _contentTypesToEntityLock = new object();

        public static SPContentTypeId GetContentTypeId<TEntity>()
        {
            // The entity class must declare a public static field named CTypeId; otherwise Empty
            // is returned.
            var cTypeIdField = typeof(TEntity).GetField("CTypeId");
            if (cTypeIdField != null)
            {
                return (SPContentTypeId)cTypeIdField.GetValue(null);
            }
            else return SPContentTypeId.Empty;
        }
        #endregion

        #region bad practice public methods
        /// <summary>
        /// Adds a user to the ListItem permissions with a specific role.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <param name="roleType">Type of the role.</param>
        /// <param name="web">The web.</param>
        public void AddPermission(SPUser user, SPRoleType roleType, SPWeb web)
        {
            SPRoleAssignment roleAssignment = new SPRoleAssignment(user);
            roleAssignment.RoleDefinitionBindings.Add(web.RoleDefinitions.GetByType(roleType));
            // The assignment is added to the item's current permissions; it takes effect only if
            // the item has its own permissions.
            this.ListItem.RoleAssignments.Add(roleAssignment);
        }

        /// <summary>
        /// Adds a group to the ListItem permissions with a specific role.
        /// </summary>
        /// <param name="group">The group.</param>
        /// <param name="roleType">Type of the role.</param>
        /// <param name="web">The web.</param>
        public void AddPermission(SPGroup group, SPRoleType roleType, SPWeb web)
        {
            SPRoleAssignment roleAssignment = new SPRoleAssignment(group);
            roleAssignment.RoleDefinitionBindings.Add(web.RoleDefinitions.GetByType(roleType));
            this.ListItem.RoleAssignments.Add(roleAssignment);
        }
        #endregion

    }
}
