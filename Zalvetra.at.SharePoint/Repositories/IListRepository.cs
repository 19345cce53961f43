/*
 * Describes typed access to one list and its web. It can create entities, optionally choosing the
 * content type, parent item, object type and file leaf name. It can read them by query, content
 * type, view scope, all of them, or by ID. Only Create and GetEntity require TEntity to implement
 * IEntity; the GetEntities overloads take any type.
 */
using System.Collections.Generic;
using Microsoft.SharePoint;
using Zalvetra.at.SharePoint.Entities;
namespace Zalvetra.at.SharePoint.Repositories {
  /// <summary>
  /// Data access for one list; the Create and GetEntity overloads need entity types that
  /// implement IEntity.
  /// </summary>
  public interface IListRepository {
    SPList List { get; }
    SPWeb Web { get; }
    TEntity Create<TEntity>() where TEntity : IEntity;
    TEntity Create<TEntity>(SPContentTypeId cTypeId) where TEntity : IEntity;
    TEntity Create<TEntity>(SPContentTypeId cTypeId, SPListItem parent, SPFileSystemObjectType objectType) where TEntity : IEntity;
    TEntity Create<TEntity>(SPContentTypeId cTypeId, SPListItem parent, SPFileSystemObjectType objectType, string fileLeafRef) where TEntity : IEntity;
    IEnumerable<TEntity> GetEntities<TEntity>(SPQuery query);
    IEnumerable<TEntity> GetEntities<TEntity>(SPContentTypeId cTypeId);
    IEnumerable<TEntity> GetEntities<TEntity>(SPViewScope scope);
    IEnumerable<TEntity> GetEntities<TEntity>();
    TEntity GetEntity<TEntity>(int id) where TEntity : IEntity;
  }
}
