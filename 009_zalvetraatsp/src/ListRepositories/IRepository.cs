using System.Collections.Generic;
using Microsoft.SharePoint;
using zalvetra.at.sp.Entities;
namespace zalvetra.at.sp.ListRepositories {
  /// <summary>
  /// Data access for one list; the Create and GetEntity overloads need entity types with a
  /// parameterless constructor.
  /// </summary>
  public interface IRepository {
    SPList List { get; }
    SPWeb Web { get; }
    TEntity Create<TEntity>() where TEntity : IEntity, new();
    TEntity Create<TEntity>(SPContentTypeId cTypeId) where TEntity : IEntity, new();
    /// <summary>
    /// parent and objectType allow creating items inside folders or creating folders themselves.
    /// </summary>
    TEntity Create<TEntity>(SPContentTypeId cTypeId, SPListItem parent, SPFileSystemObjectType objectType) where TEntity : IEntity, new();
    TEntity Create<TEntity>(SPContentTypeId cTypeId, SPListItem parent, SPFileSystemObjectType objectType, string FileLeafRef) where TEntity : IEntity, new();
    IEnumerable<TEntity> GetEntities<TEntity>(SPQuery query);
    IEnumerable<TEntity> GetEntities<TEntity>(SPContentTypeId cTypeId);
    IEnumerable<TEntity> GetEntities<TEntity>(string scope);
    IEnumerable<TEntity> GetEntities<TEntity>();
    TEntity GetEntity<TEntity>(int id) where TEntity : IEntity, new();
  }
}
