/*
 * Picks the entity class for a SharePoint item and creates it through Activator, passing on the
 * arguments each overload receives. Non-generic overloads get a content type ID from the event's
 * AfterProperties, from the list's first content type or from the item. They look it up in a
 * per-assembly map, built once by scanning for ContentTypeAttribute, where the closest registered
 * ancestor ID decides the class. Generic overloads skip the map and build TEntity directly. The
 * map is static and guarded by one lock.
 */
namespace Zalvetra.at.SharePoint.Entities
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Reflection;

  using Zalvetra.at.Core.Utils;
  using Zalvetra.at.SharePoint.Extensions;

  using Microsoft.SharePoint;
  /// <summary>
  /// Mapps a ListItem to a particular Entity by resolving the Entity Class by ContentType or ContentTypeId
  /// </summary>
  public static class ListItemMapper
  {
    /// <summary>
    /// Maps each entity assembly to its content type IDs and their classes; it is filled lazily
    /// under _syncRoot and never evicted.
    /// </summary>
    private static Dictionary<Assembly, Dictionary<SPContentTypeId, Type>> _contentTypesToEntity;

    private static readonly object _syncRoot = new object();

    public static IEntity GetEntity(SPItemEventProperties eventProperties, SPWeb web, Assembly entityAssembly)
    {
      // The lookup falls back to eventProperties.Web when web is null, but the constructor
      // receives web as passed, so the entity class needs a public (SPItemEventProperties, SPWeb)
      // constructor.
      return (IEntity)Activator.CreateInstance(
        GetEntityType(eventProperties, web ?? eventProperties.Web, entityAssembly), eventProperties, 
         web);
    }

    public static IEntity GetEntity(SPItemEventProperties eventProperties, SPListItem listItem, SPWeb web, Assembly entityAssembly)
    {
      return (IEntity)Activator.CreateInstance(
        GetEntityType(eventProperties, web ?? listItem.Web, entityAssembly), eventProperties, listItem, web);
    }

    public static IEntity GetEntity(SPListItem listItem, Assembly entityAssembly)
    {
      // Uses the item's own ContentTypeId, so no web or list access is needed here.
      return (IEntity)Activator.CreateInstance(GetEntityType(listItem.ContentTypeId, entityAssembly), listItem);
    }

    /// <summary>
    /// Activator throws MissingMethodException when TEntity has no public constructor taking
    /// exactly these arguments.
    /// </summary>
    public static TEntity GetEntity<TEntity>(SPListItem listItem)
    {
      return (TEntity)Activator.CreateInstance(typeof(TEntity), listItem);
    }

    public static TEntity GetEntity<TEntity>(SPItemEventProperties eventProperties, SPWeb web)
    {
      return (TEntity)Activator.CreateInstance(typeof(TEntity), eventProperties, web ?? eventProperties.Web);
    }

    public static TEntity GetEntity<TEntity>(int id,string title,SPList list)
    {
      return (TEntity)Activator.CreateInstance(typeof(TEntity), id, title,list);
    }
    
    private static Type GetEntityType(SPItemEventProperties eventProperties,SPWeb web, Assembly entityAssembly)
    {
      SPContentTypeId cTypeId = SPContentTypeId.Empty;

      if (eventProperties.AfterProperties["ContentTypeId"] != null)
      {
        // Content Type ID could be passed with the header
        cTypeId = new SPContentTypeId(eventProperties.AfterProperties["ContentTypeId"].ToString());
      }
      if (cTypeId.IsParentOf(SPContentTypeId.Empty))
      {
        // The fallback reads the first content type of the event's list from the given web.
        cTypeId = web.Lists[eventProperties.ListId].ContentTypes[0].Id;
      }
      return GetEntityType(cTypeId, entityAssembly);
    }

    private static Type GetEntityType(SPContentTypeId cTypeId, Assembly entityAssembly)
    {
      // An empty ID yields a null type without touching the cache.
      if (cTypeId == SPContentTypeId.Empty)
      {
        return null;
      }
      // One lock for building and reading the cache, since event receivers resolve entities
      // on several threads at once.
      lock (_syncRoot)
      {
        if (_contentTypesToEntity == null || _contentTypesToEntity.Count == 0)
          _contentTypesToEntity = new Dictionary<Assembly, Dictionary<SPContentTypeId, Type>>();
      
        if (!_contentTypesToEntity.ContainsKey(entityAssembly))
        {
          var contentTypesEntitiesMapping = new Dictionary<SPContentTypeId, Type>();
          var entityTypes = entityAssembly.GetTypes();
          foreach (var type in entityTypes)
          {
            // Dictionary.Add throws on a duplicate ID, whether it comes from two classes or from
            // two attributes with the same ID; the map is then not stored, so the next call scans
            // again.
            type.GetCustomAttributes(typeof(ContentTypeAttribute), false).ToList().ForEach((ca) => contentTypesEntitiesMapping.Add((ca as ContentTypeAttribute).Id, type));
          }

          // Built-in entities from this library are merged into every other assembly's map, so an
          // entity assembly cannot reuse their IDs.
          var defaultEntityTypes = entityAssembly == Assembly.GetAssembly(typeof(Entity)) ? new Type[0] : Assembly.GetAssembly(typeof(Entity)).GetTypes();
          foreach (var type in defaultEntityTypes)
          {
            type.GetCustomAttributes(typeof(ContentTypeAttribute), false).ToList().ForEach((ca) => contentTypesEntitiesMapping.Add((ca as ContentTypeAttribute).Id, type));
          }

          _contentTypesToEntity.Add(entityAssembly, contentTypesEntitiesMapping);
        }
        // NearestParent returns the longest registered ID that IsParentOf accepts. For example, an
        // item of type 0x0108002A maps to the class tagged 0x0108 unless a longer match is
        // registered; no match at all throws KeyNotFoundException.
        return _contentTypesToEntity[entityAssembly][cTypeId.NearestParent(_contentTypesToEntity[entityAssembly].Keys)];
      }
    }

    public static SPContentTypeId GetContentTypeId<TEntity>()
      where TEntity : IEntity
    {
      var type = typeof (TEntity);
      // Only the first ContentTypeAttribute returned is read, so a class tagged with several
      // yields just one of them.
      var cTypeAttribute = (ContentTypeAttribute) type.GetCustomAttributes(typeof (ContentTypeAttribute), false).FirstOrDefault();
      if (cTypeAttribute == null)
      {
        throw new NotImplementedException("Attribute \"ContentTypeAttribute\" is missing" );
      }

      return cTypeAttribute.Id;
    }
  }
}
