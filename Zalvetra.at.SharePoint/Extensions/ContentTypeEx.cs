/*
 * Content type ID helpers: one finds a collection member under a given ID, the other picks the
 * most specific ancestor from a set of IDs.
 */
namespace Zalvetra.at.SharePoint.Extensions
{
  using System.Collections.Generic;
  using System.Linq;
  using Microsoft.SharePoint;
  using Zalvetra.at.Core.Utils;
  public static class ContentTypeEx
  {
    public static SPContentType GetContentType(this SPContentTypeCollection cTypeCollection, SPContentTypeId cTypeId)
    {
        foreach (SPContentType cType in cTypeCollection)
        {
            // Returns the first match in collection order, not the closest one.
            if (cTypeId.IsParentOf(cType.Id))
            {
                return cType;
            }
        }

      return null;
    }

    public static SPContentTypeId NearestParent(this SPContentTypeId cTypeId, IEnumerable<SPContentTypeId> ids)
    {
      Validation.ArgumentNotNull(ids, "ids");

      // Longest ID first, so with 0x01 and 0x0108 registered, an item ID 0x010800AB gets 0x0108.
      var idsSorted = ids.OrderByDescending(id => id.ToString().Length);

      foreach (var id in idsSorted)
      {
        if (id.IsParentOf(cTypeId))
        {
          return id;
        }
      }

      throw new KeyNotFoundException();
    }
  }
}
