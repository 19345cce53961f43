/*
 * Extension methods on SharePoint item event properties: one tells whether an event runs before
 * the change is saved, and two hand entity creation to ListItemMapper.
 */
using System.Reflection;
using Microsoft.SharePoint;
using Zalvetra.at.SharePoint.Entities;

namespace Zalvetra.at.SharePoint.Extensions
{
	public static class ItemEventEx
	{
		public static bool IsSynchronousEvent(this SPItemEventProperties eventProperties)
		{
			// Only adding, updating and deleting count as synchronous; Entity then reads and
			// writes AfterProperties instead of the list item.
			return eventProperties.EventType == SPEventReceiverType.ItemAdding ||
			       eventProperties.EventType == SPEventReceiverType.ItemUpdating ||
			       eventProperties.EventType == SPEventReceiverType.ItemDeleting;
		}

		/// <summary>
		/// The entity of the event's item, its class picked from entityAssembly by content type.
		/// </summary>
		public static IEntity GetEntity(this SPItemEventProperties eventProperties, SPWeb web, Assembly entityAssembly)
		{
			return ListItemMapper.GetEntity(eventProperties, web, entityAssembly);
		}

		/// <summary>
		/// Takes an explicit list item, for events where the event properties do not carry a usable
		/// one.
		/// </summary>
		public static IEntity GetEntity(this SPItemEventProperties eventProperties, SPListItem listItem, SPWeb web, Assembly entityAssembly)
		{
			return ListItemMapper.GetEntity(eventProperties, listItem, web, entityAssembly);
		}
	}
}
