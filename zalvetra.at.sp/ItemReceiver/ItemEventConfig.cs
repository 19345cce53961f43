using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using Microsoft.SharePoint;

namespace zalvetra.at.sp.ItemReceiver
{
    public class ItemEventConfig
    {
        public int Priority { get; set; }


        /// <summary>
        /// List of EventTypes that should be handled.
        /// </summary>
        public IEnumerable<SPEventReceiverType> EventTypes { get; set; }

        /// <summary>
        /// List of content-type IDs.
        /// The Itemevent-handler is only called for items with specific content-types.
        /// When empty, the item's content types will be ignored.
        /// This might contain all ContentTypes of the list.
        /// </summary>
        public IEnumerable<SPContentTypeId> ContentTypeIDs { get; set; }

        /// <summary>
        /// List of field internal names, on which the handler should be called.
        /// This handler is only called if any field listed below has changed.
        /// <remarks>
        /// Content Type and UniqueId will be always compared.
        /// </remarks>
        /// </summary>
        public IEnumerable<string> OnChangedFields { get; set; }

        /// <summary>
        /// if true ALL Fields have to match otherwise ANY of the fields might match
        /// </summary>
        public bool AllChangedFieldsMustMatch { get; set; }

        /// <summary>
        /// Delegate to a method that is responsible to handle the ItemEvent.
        /// </summary>
        public ItemEventDelegate Callback { get; set; }

        /// <summary>
        /// Boolean indicating whether the Callback method should run privileged.
        /// When running without privileges SPContext.Current.Web may be null.
        /// </summary>
        public bool Privileged { get; set; }

        /// <summary>
        /// Throws a NullReferenceException when Callback is null, because Callback.Method is read
        /// without a check.
        /// </summary>
        public override string ToString()
        {
            StringBuilder config = new StringBuilder("{");
            // Convert.ToString on a sequence yields its type name rather than its elements, so
            // this output identifies the collection type, not its contents.
            config.AppendFormat("EventTypes: {0} - ", Convert.ToString(EventTypes));
            config.AppendFormat("ContentTypeIDs: {0} - ", Convert.ToString(ContentTypeIDs));
            // "All" or "Any" reflects AllChangedFieldsMustMatch, so the log shows how
            // OnChangedFields is combined.
            config.AppendFormat("OnChangedFields({0}): {1}", AllChangedFieldsMustMatch ? "All" : "Any",
                Convert.ToString(OnChangedFields));
            config.AppendFormat("Callback: {0} - ", this.Callback.Method.Name);
            if (Privileged) config.Append(" - PRIVILEGED");
            return config.Append("}").ToString();
        }
    }
}
