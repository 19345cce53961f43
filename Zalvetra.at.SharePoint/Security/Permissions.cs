using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Zalvetra.at.SharePoint.Entities;
using Zalvetra.at.SharePoint.Extensions;
using System;
using System.Collections.Generic;

namespace Zalvetra.at.SharePoint.Security
{
    public static class Permissions
    {
        /// <summary>
        /// Allows execution of privileged code inside the context of the item's web, uses callback to retrieve and mutate the file context of current request.
        /// </summary>
        /// <param name="item">item whose web to elevate privileges in</param>
        /// <param name="callback">method receiving the privileged web and a (possibly) valid item, or null</param>
        public static void RunWithElevatedPrivileges(SPListItem item, Action<SPWeb, SPListItem> callback)
        {
            // Only the ids are passed, so the item and web are opened again under the elevated
            // identity.
            RunWithElevatedPrivileges(item.Web.Site.ID, item.Web.ID, item, callback);
        }

        /// <summary>
        /// Allows execution of privileged code inside the context of given web, using callback to retrieve and mutate the file context of current request.
        /// </summary>
        /// <param name="web">Web to elevate privileges in</param>
        /// <param name="callback">method receiving the privileged web and a null item</param>
        public static void RunWithElevatedPrivileges(SPWeb web, Action<SPWeb, SPListItem> callback)
        {
            RunWithElevatedPrivileges(web.Site.ID, web.ID, null, callback);
        }

        /// <summary>
        /// Runs privileged code which can be mutated to perform other actions
        /// </summary>
        /// <param name="siteId"></param>
        /// <param name="webId"></param>
        /// <param name="item"></param>
        /// <param name="callback"></param>
        public static void RunWithElevatedPrivileges(Guid siteId, Guid webId, SPListItem item, Action<SPWeb, SPListItem> callback)
        {
            SPSecurity.RunWithElevatedPrivileges(delegate()
             {
                 // Site and web are opened inside the elevated block; objects from the caller's
                 // context would keep the caller's rights. Both are disposed once the callback
                 // returns.
                 using (var site = new SPSite(siteId))
                 using (var web = site.OpenWeb(webId))
                 {
                     SPListItem mutatedItem = null;

                     //we won't edit fully checked out items
                     if (item != null && item.ID != 0 && !item.IsCheckedOut())
                     {
                         // The item is loaded again by url in the elevated web.
                         mutatedItem = web.GetListItem(SPUrlUtility.CombineUrl(web.Url, item.Url));
                     }

                     callback(web, mutatedItem);
                 }
             });
        }

        /// <summary>
        /// Runs privileged code which can be mutated to perform other actions
        /// </summary>
        /// <param name="siteId">id of the site collection featuring the list</param>
        /// <param name="webId">id of the web featuring the list</param>
        /// <param name="listId"></param>
        /// <param name="itemId">itemId to retrieve</param>
        /// <param name="callback">deletage which may use (and modify) the retrieved item. Callback is always executed, mutatedItem may be null</param>
        public static void RunWithElevatedPrivileges(Guid siteId, Guid webId, Guid listId, int itemId, Action<SPListItem> callback)
        {
            SPSecurity.RunWithElevatedPrivileges(delegate()
             {
                 using (var site = new SPSite(siteId))
                 using (var web = site.OpenWeb(webId))
                 {
                     SPListItem mutatedItem = null;

                     var list = web.Lists[listId];

                     //we won't edit fully checked out items
                     if (itemId > 0)
                     {
                         // Throws if the id is missing. A checked-out item becomes null, and the
                         // callback still runs.
                         mutatedItem = list.GetItemById(itemId);
                         if (mutatedItem.IsCheckedOut())
                         {
                             mutatedItem = null;
                         }
                     }

                     callback(mutatedItem);
                 }
             });
        }


        /// <summary>
        /// Runs privileged code, which uses a deepcopy of the entity, and may act on it
        /// </summary>
        /// <param name="entity">entity to retrieve with elevated privileges</param>
        /// <param name="callback">deletage which may use (and modify) the retrieved entity. Callback is always executed</param>
        public static void RunWithElevatedPrivileges<TEntity>(TEntity entity, Action<TEntity> callback)
            where TEntity: IEntity
        {
            SPSecurity.RunWithElevatedPrivileges(delegate()
             {
                 using (var site = new SPSite(entity.Web.Site.ID))
                 using (var web = site.OpenWeb(entity.Web.ID))
                 {
                     SPListItem mutatedItem = null;

                     // Reopens the entity's list by id in the elevated web.
                     var list = web.Lists[entity.List.ID];

                     //we won't edit fully checked out items
                     if (entity.Id > 0)
                     {
                         mutatedItem = list.GetItemById(entity.Id);
                         if (mutatedItem.IsCheckedOut())
                         {
                             mutatedItem = null;
                         }
                     }
                     
                     TEntity privilegedEntity = default(TEntity);
                     if (mutatedItem != null)
                     {
                         privilegedEntity = ListItemMapper.GetEntity<TEntity>(mutatedItem);
                     }
                     else
                     {
                         // When no writable item exists, an entity is built from only the id,
                         // title and list.
                         privilegedEntity = ListItemMapper.GetEntity<TEntity>(entity.Id, entity.Title, list); 
                     }

                     callback(privilegedEntity);
                 }
             });
        }
    }
}
