using Microsoft.SharePoint;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Zalvetra.at.SharePoint.Receiver
{
    /// <summary>
    /// Describes one item event receiver: when it fires and what it calls.
    /// </summary>
    public class ItemEventConfig
    {
        /// <summary>
        /// AttachedReceivers will be called sorted by Priority, 
        /// in ascending Order
        /// </summary>
        public int Priority { get; set; }

        /// <summary>
        /// Receiver will only run for these EventTypes
        /// </summary>
        public IEnumerable<SPEventReceiverType> EventTypes { get; set; }

        /// <summary>
        /// Receiver will run for all ListItems
        /// </summary>
        /// <remarks>
        /// Complex Entities will trigger this Receiver if *any* if their
        /// ContentType matches 
        /// </remarks>
        public IEnumerable<SPContentTypeId> ContentTypeIDs { get; set; }

        /// <summary>
        /// If set, the listener will only run for these Fields. 
        /// </summary>
        public IEnumerable<string> OnChangedFields { get; set; }

        /// <summary>
        /// By default, all(!) Fields in OnChangedFields must have changed. 
        /// Specify false, to change this to "Some(!) of the fields in OnChangedFields must have changed"
        /// </summary>
        /// <remarks>
        /// This is used by EventListener, it has no effect outside of it.
        /// </remarks>
        public bool AllChangedFieldsMustMatch { get; set; }

        /// <summary>
        /// Delegate to call
        /// </summary>
        public ItemEventDelegate Callback { get; set; }

        /// <summary>
        /// If set, the Eventlistener will set SPSecurity.RunWithElevatedPrivileges before the callback is called
        /// </summary>
        public bool Privileged { get; set; }



        public override string ToString()
        {
            var sb = new StringBuilder("{");

            // Convert.ToString on a sequence yields its type name, not its elements.
            sb.AppendFormat("EventTypes: {0} - ", Convert.ToString(EventTypes));

            sb.AppendFormat("ContentTypeIDs: {0} - ", Convert.ToString(ContentTypeIDs));

            sb.AppendFormat("OnChangedFields({0}): {1}", AllChangedFieldsMustMatch ? "All" : "Any", Convert.ToString(OnChangedFields));

            // Throws if Callback is null.
            sb.AppendFormat("Callback: {0} - ", Callback.Method.Name);

            if (Privileged)
            {
                sb.Append(" - PRIVILEGED");
            }

            return sb.Append("}").ToString();
        }
    }
}
