/*
 * Form base bound to one entity type: Entity and EntityRepository are created on first read from
 * the item, list ID and web of SPContext.Current, then cached for this form instance.
 */
namespace Zalvetra.at.SharePoint.Forms
{
  using Zalvetra.at.SharePoint.Entities;
  using Zalvetra.at.SharePoint.Repositories;
  using Zalvetra.at.SharePoint.Utils;
  using Microsoft.SharePoint;
  using System.Web;
  public class EntityBaseForm<TEntity>:BaseForm
    where TEntity:IEntity
  {
    private TEntity _entity;
    public TEntity Entity
    {
      get
      {
        if (_entity == null)
        {
          // TEntity needs a public constructor that takes an SPListItem.
          _entity = ListItemMapper.GetEntity<TEntity>(SPContext.Current.ListItem);
        }
        return _entity;
      }
    }

    private IListRepository _repository;
    public IListRepository EntityRepository
    {
      get
      {
        if (_repository == null)
        {
          _repository = new ListRepository(SPContext.Current.ListId, SPContext.Current.Web);
        }
        return _repository;
      }
    }
  }
}
