using Microsoft.SharePoint;

namespace Zalvetra.at.SharePoint.Extensions
{
	/// <summary>
	/// Extension helpers for item event receiver properties.
	/// </summary>
	public static class ItemEventEx
	{
		/// <summary>
		/// True only for the "-ing" events (adding, updating, deleting), where values still pass
		/// through AfterProperties before the item is saved.
		/// </summary>
		public static bool IsSynchronousEvent(this SPItemEventProperties eventProperties)
		{
			return eventProperties.EventType == SPEventReceiverType.ItemAdding ||
			       eventProperties.EventType == SPEventReceiverType.ItemUpdating ||
			       eventProperties.EventType == SPEventReceiverType.ItemDeleting;
		}
	}
}
