using Microsoft.SharePoint;
using Zalvetra.at.SharePoint.Entities;
using Zalvetra.at.SharePoint.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalvetra.at.Core.Utils;

namespace Zalvetra.at.SharePoint.Repositories
{
    /// <summary>
    /// Wraps one SPList and maps its items to entity types.
    /// </summary>
    public class ListRepository : IListRepository
    {
        private readonly SPList _list;

        public SPList List
        {
            get { return _list; }
        }

        /// <summary>
        /// Web which contains the List this repository manages
        /// </summary>
        public SPWeb Web
        {
            get
            {
                // Resolves the web through the list collection, so the web lifetime is tied to the
                // list's owner.
                return List.Lists.Web;
            }
        }

        /// <summary>
        /// Sets up a Repository for the List with the specified ID, in the given web.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="web"></param>
        /// <remarks>
        /// If you need to use this from inside an ItemEventReceiver, you probably want to use item.ParentList instead
        /// </remarks>
        public ListRepository(Guid id, SPWeb web)
        {
            // Throws if no list with this id exists in the web.
            _list = web.Lists[id];
        }

        /// <summary>
        /// Sets up a Repository for the given List.
        /// </summary>
        /// <param name="list"></param>
        public ListRepository(SPList list)
            : this(list.ID, list.Lists.Web)
        {
        }

        /// <summary>
        /// Sets up a Repository for the List with the specified Url (relative to web), in the given web.
        /// </summary>
        /// <param name="webRelativeUrl"></param>
        /// <param name="web"></param>
        /// <remarks>
        /// If you need to use this from inside an ItemEventReceiver, you probably want to use item.ParentList instead
        /// </remarks>
        public ListRepository(string webRelativeUrl, SPWeb web)
        {
            // Builds an absolute url from the web url plus the relative part, for example web url
            // /sites/a and Lists/Tasks give /sites/a/Lists/Tasks.
            _list = web.GetList(string.Format("{0}/{1}", web.Url, webRelativeUrl));
        }

        /// <summary>
        /// Creates an instance of TEntity.
        /// </summary>
        /// <typeparam name="TEntity"></typeparam>
        /// <remarks>
        /// ContentType of the Entity must be configured using ContentType attribute
        /// </remarks>
        public TEntity Create<TEntity>()
            where TEntity : IEntity
        {
            // The content type id comes from the ContentType attribute on TEntity.
            return Create<TEntity>(ListItemMapper.GetContentTypeId<TEntity>());
        }

        public TEntity Create<TEntity>(SPContentTypeId cTypeId)
            where TEntity : IEntity
        {
            // Defaults to a file-type item in the root folder with no name given.
            return Create<TEntity>(cTypeId, null, SPFileSystemObjectType.File);
        }

        public TEntity Create<TEntity>(SPContentTypeId cTypeId, SPListItem parent, SPFileSystemObjectType objectType)
            where TEntity : IEntity
        {
            return Create<TEntity>(cTypeId, parent, objectType, null);
        }

        public TEntity Create<TEntity>(SPContentTypeId cTypeId, SPListItem parent, SPFileSystemObjectType objectType, string fileLeafRef)
            where TEntity : IEntity
        {
            Validation.ArgumentNotNull(cTypeId, "cTypeId");

            // Without a leaf name the list picks the name; with one, illegal url characters are
            // stripped first. With no parent the item goes in the root folder.
            var item = string.IsNullOrEmpty(fileLeafRef)
                ? List.Items.Add(parent == null ? List.RootFolder.ServerRelativeUrl : parent.Folder.ServerRelativeUrl, objectType)
                : List.Items.Add(parent == null ? List.RootFolder.ServerRelativeUrl : parent.Folder.ServerRelativeUrl, objectType, Tools.RemoveIllegalUrlCharacters(fileLeafRef));

            // BestMatch maps a site content type id to its list child, so the list content type is
            // what gets stored. The item is not updated here; callers must save it.
            var cType = List.ContentTypes[List.ContentTypes.BestMatch(cTypeId)];

            item[SPBuiltInFieldId.ContentType] = cType.Name;
            item[SPBuiltInFieldId.ContentTypeId] = cType.Id;

            var result = ListItemMapper.GetEntity<TEntity>(item);

            return result;
        }

        /// <summary>
        /// Gets a single entitiy, using the passed ID to locate it
        /// </summary>
        /// <typeparam name="TEntity"></typeparam>
        /// <param name="id"></param>
        public TEntity GetEntity<TEntity>(int id)
            where TEntity : IEntity
        {
            // Throws for an id that does not exist.
            var item = List.GetItemById(id);
            return ListItemMapper.GetEntity<TEntity>(item);
        }

        /// <summary>
        /// Gets all Entities in List
        /// </summary>
        /// <typeparam name="TEntity"></typeparam>
        public IEnumerable<TEntity> GetEntities<TEntity>()
        {
            // Recursive scope includes items inside folders.
            return GetEntities<TEntity>(SPViewScope.Recursive);
        }

        /// <summary>
        /// Gets all Entities in List
        /// </summary>
        /// <typeparam name="TEntity"></typeparam>
        public IEnumerable<TEntity> GetEntities<TEntity>(SPViewScope scope)
        {
            var q = new SPQuery().Scope(scope);
            return GetEntities<TEntity>(q);
        }

        /// <summary>
        /// Gets all TEntities with matching SPContentTypeID
        /// </summary>
        /// <typeparam name="TEntity"></typeparam>
        public IEnumerable<TEntity> GetEntities<TEntity>(SPContentTypeId cTypeId)
        {
            var q = new SPQuery()
                     .Where(QueryBuilder.IsContentType(cTypeId))
                     .Scope(SPViewScope.Recursive);
            return GetEntities<TEntity>(q);
        }

        /// <summary>
        /// Gets Entities, using the specified SPquery
        /// </summary>
        /// <typeparam name="TEntity"></typeparam>
        public IEnumerable<TEntity> GetEntities<TEntity>(SPQuery query)
        {
            var items = List.GetItems(query).Cast<SPListItem>();
            // Unlike GetEntity, this builds entities through a constructor that takes an
            // SPListItem. Results are lazy, so the query runs on each enumeration.
            return items.Select(e => (TEntity)Activator.CreateInstance(typeof(TEntity), e));
        }

        /// <summary>
        /// Adds specified Role Definition for the given principal to the current List
        /// </summary>
        /// <param name="principal"></param>
        /// <param name="roleType"></param>
        public void AddRole(Microsoft.SharePoint.SPPrincipal principal, SPRoleType roleType)
        {
            var roleAssignment = new SPRoleAssignment(principal);
            var roleDefinition = Web.RoleDefinitions.GetByType(roleType);
            roleAssignment.RoleDefinitionBindings.Add(roleDefinition);
            // Takes effect only when the list has unique permissions; see ClearRoles.
            List.RoleAssignments.Add(roleAssignment);
        }

        /// <summary>
        /// Removes all role definitions from this list
        /// </summary>
        public void ClearRoles()
        {
            // Passing false copies no inherited assignments; the loop then removes any left. It
            // runs backwards so indexes stay valid while removing.
            List.BreakRoleInheritance(false);

            for (int i = List.RoleAssignments.Count - 1; i >= 0; i--)
            {
                List.RoleAssignments.Remove(i);
            }
        }
    }
}
