using Microsoft.SharePoint;

namespace Zalvetra.at.SharePoint.Receiver
{
	/// <summary>
	/// Switches SharePoint item event firing for the current thread, e.g. around saves that must
	/// not start the list's receivers again.
	/// </summary>
	public class EventReceiverTool : SPItemEventReceiver
	{
		private EventReceiverTool()
		{
		}

		public static void SetEventFiring(bool enabled)
		{
			new EventReceiverTool().EventFiringEnabled = enabled;
		}

		public static void EnableEventFiring()
		{
			SetEventFiring(true);
		}
	}
}
