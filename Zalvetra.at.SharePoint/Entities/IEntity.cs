/*
 * Defines a wrapper around a SharePoint list item that exposes its ID, content type and title. It
 * offers update and delete methods, some with enableEvents or version-increment flags.
 */
using Microsoft.SharePoint;

namespace Zalvetra.at.SharePoint.Entities {
  public interface IEntity {
    int Id { get; }
    SPContentTypeId ContentTypeId { get; set; }
    string Title { get; set; }

    SPWeb Web { get; }
    SPList List { get; }
    SPListItem ListItem { get; }

    void Update();
    void Update(bool enableEvents);
    void SystemUpdate();
    void SystemUpdate(bool enableEvents);
    void SystemUpdate(bool enableEvents, bool incrementListItemVersion);
    void Delete();
    void Delete(bool enableEvents);
  }
}
