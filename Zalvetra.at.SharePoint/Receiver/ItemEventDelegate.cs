/*
 * Callback signature for item event handlers, taking a single ItemEventArgs.
 */
namespace Zalvetra.at.SharePoint.Receiver {
  public delegate void ItemEventDelegate(ItemEventArgs args);
}
