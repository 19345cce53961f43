/*
 * Dispatches SharePoint list item events to callbacks that subclasses register as ItemEventConfig
 * entries. AddItemEventConfig files each config under every event type it names, in ascending
 * Priority order, in the shared ItemEvents map. Each overridden receiver method hands the event to
 * ProcessEvent. ProcessEvent resolves the item's content type and leaves early if the subclass's
 * LimitToContentType attributes exclude it. It then builds the set of changed field names, using
 * IsChanged for updates. Under elevated privileges it runs every config that IsMatchingItemEvent
 * accepts, then applies the update and cancel requests the callbacks collected.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Zalvetra.at.SharePoint.Entities;
using Zalvetra.at.SharePoint.Extensions;
using Zalvetra.at.SharePoint.Security;
using Zalvetra.at.SharePoint.Utils;
using System.Reflection;

namespace Zalvetra.at.SharePoint.Receiver
{
    /// <summary>
    /// Abstract base: a subclass supplies callbacks by calling AddItemEventConfig, and the
    /// inherited receiver overrides route every event through ProcessEvent.
    /// </summary>
    public abstract class BaseItemReceiver : SPItemEventReceiver
    {
        #region Properties

        /// <summary>
        /// Maps an event type to its configs, kept sorted by ascending Priority; a config naming
        /// several event types sits in several lists. Filled by AddItemEventConfig and only read by
        /// ProcessEvent.
        /// </summary>
        protected Dictionary<SPEventReceiverType, List<ItemEventConfig>> ItemEvents { get; set; }

        #endregion

        #region ctor

        public BaseItemReceiver()
        {
            // Starts empty, so until AddItemEventConfig is called ProcessEvent finds no configs
            // and runs no callbacks.
            ItemEvents = new Dictionary<SPEventReceiverType, List<ItemEventConfig>>();
        }

        #endregion

        #region AddItemEventConfig

        /// <summary>
        /// Inserts the config after every entry whose Priority is lower or equal, so equal
        /// priorities run in registration order. Example: priorities [1,5,5] plus a new 5 give
        /// index 3 (appended after both 5s); a new 3 stops at index 1.
        /// </summary>
        protected void AddItemEventConfig(ItemEventConfig itemEventConfig)
        {
            foreach (var eventType in itemEventConfig.EventTypes)
            {
                List<ItemEventConfig> ec;

                // The list for an event type is created the first time a config names that type.
                if (ItemEvents.ContainsKey(eventType))
                {
                    ec = ItemEvents[eventType];
                }
                else
                {
                    ec = new List<ItemEventConfig>();
                    ItemEvents.Add(eventType, ec);
                }

                var insertAtIdx = 0;

                for (; insertAtIdx < ec.Count; insertAtIdx++)
                {
                    if (itemEventConfig.Priority < ec[insertAtIdx].Priority)
                        break;
                }
                
                // When no existing entry has a higher Priority, insertAtIdx equals ec.Count and
                // Insert appends.
                ec.Insert(insertAtIdx, itemEventConfig);
            }
        }

        #endregion

        #region ProcessEvent

        /// <summary>
        /// Virtual, so a subclass can override or extend the whole dispatch. All callbacks run
        /// synchronously inside the using block, so eventWeb is open while they run and disposed
        /// once ProcessEvent returns.
        /// </summary>
        protected virtual void ProcessEvent(SPItemEventProperties properties)
        {
            using (var eventWeb = properties.OpenWeb())
            {

                // The posted ContentTypeId wins, then the existing item's id; if neither is
                // present the id stays Empty.
                SPContentTypeId contentTypeId = SPContentTypeId.Empty;

                if (!string.IsNullOrEmpty(Convert.ToString(properties.AfterProperties["ContentTypeId"])))
                {
                    contentTypeId = new SPContentTypeId(Convert.ToString(properties.AfterProperties["ContentTypeId"]));
                }
                else if (properties.ListItem != null)
                {
                    contentTypeId = properties.ListItem.ContentTypeId;
                }

                // Unlikely, but might happen because of "old" SharePoint bug
                // Ref.: http://social.msdn.microsoft.com/Forums/en-US/sharepointdevelopment/thread/402a46af-5484-421f-8e7f-191ce8036ab3
                //       http://support.microsoft.com/kb/934458/en-us
                var contentType = Convert.ToString(properties.AfterProperties["ContentType"]);

                // A posted content type name overrides the id in two cases. The first is when the
                // id resolves to no list content type. The second is when it resolves to a
                // different type whose name also exists in the list. Example: the id resolves to a
                // type named "A" but "B" was posted and exists, so the id becomes B's.
                if (!string.IsNullOrEmpty(contentType))
                {
                    var ct = eventWeb.Lists[properties.ListId].ContentTypes.GetContentType(contentTypeId);

                    if (ct == null || (contentType != ct.Name && eventWeb.Lists[properties.ListId].ContentTypes[contentType] != null))
                    {
                        // Inside this branch contentType is non-empty, so the lookup by name is
                        // the one taken.
                        ct = !string.IsNullOrEmpty(contentType) ? eventWeb.Lists[properties.ListId].ContentTypes[contentType] : eventWeb.Lists[properties.ListId].ContentTypes[0];

                        if (ct != null)
                        {
                            // Writing the corrected id back into AfterProperties lets it be stored
                            // with the item, not only used for matching here.
                            properties.AfterProperties["ContentTypeId"] = ct.Id.ToString();
                            contentTypeId = ct.Id;
                        }
                    }
                }

                // These flags gather requests from all callbacks. Cancellation resets the two
                // update flags, but it leaves enableEvents as it is.
                bool doUpdate = false;
                bool doPrivilegedUpdate = false;
                bool enableEvents = false;
                // Entity types are resolved from the subclass's assembly, not from the assembly of
                // this base class.
                var entityAssembly = Assembly.GetAssembly(GetType());
                var entity = properties.GetEntity(eventWeb, entityAssembly);
                // Passing inherit true makes attributes declared on base receiver classes count as
                // well.
                var limitToContentTypes = GetType().GetCustomAttributes(typeof (LimitToContentTypeAttribute), true).Cast<LimitToContentTypeAttribute>();

                // With no LimitToContentType attribute every content type is processed. Otherwise,
                // an item whose type descends from none of the listed ids is skipped entirely. After a
                // delete the item is gone and its type unknown, so ItemDeleted is not limited.
                if (limitToContentTypes.Count() > 0 && properties.EventType != SPEventReceiverType.ItemDeleted && !limitToContentTypes.Any(l => l.ContentTypeIds.Any(cid => cid.IsParentOf(entity.ContentTypeId))))
                {
                    return;
                }

                // Keys are the internal names of fields treated as changed; IsMatchingItemEvent
                // reads only these keys. Values are the item's stored value, or null where there
                // is none.
                Dictionary<string, object> changedFields;

                switch (properties.EventType)
                {
                    // Only keys that IsChanged reports as different from the stored item are kept.
                    // Each value is the item's current stored value when the item has a field with
                    // that internal name, otherwise null.
                    case SPEventReceiverType.ItemUpdating:

                        // SPEventReceiverType.ItemUpdating -> AfterProperties contains all fields but only those that were modified will again be modified.

                        changedFields = properties.AfterProperties.Cast<DictionaryEntry>()
                                                  .OrderBy(ap => ap.Key.ToString())
                                                  .ToDictionary(ap => ap.Key.ToString(), ap => ap.Value)
                                                  .Where(ap => IsChanged(ap.Key, ap.Value, properties.ListItem))
                                                  .ToDictionary(ap => ap.Key,
                                                                ap => (properties.ListItem != null &&
                                                                         properties.ListItem.Fields.Cast<SPField>()
                                                                            .Any(f => f.InternalName == ap.Key) ?
                                                                             properties.ListItem[ap.Key] : 
                                                                             null)
                                                            );

                       break;

                   // Every posted key counts as changed, since there is no earlier value; all
                   // values are null.
                   case SPEventReceiverType.ItemAdding:
                   case SPEventReceiverType.ItemAdded:

                        changedFields = properties.AfterProperties.Cast<DictionaryEntry>()
                                                  .OrderBy(ap => ap.Key.ToString())
                                                  .ToDictionary(ap => ap.Key.ToString(), ap => ap.Value)
                                                  .ToDictionary(ap => ap.Key,
                                                                ap => (object)null);
                    
                      break;

                   // An empty set means a config with OnChangedFields never matches a delete
                   // event.
                   case SPEventReceiverType.ItemDeleting:
                   case SPEventReceiverType.ItemDeleted:

                        changedFields = new Dictionary<string, object>();

                        break;

                   // Here every posted key counts as changed without comparison; values come from
                   // the stored item as in the updating case.
                   default:

                        changedFields = properties.AfterProperties.Cast<DictionaryEntry>()
                                                  .OrderBy(ap => ap.Key.ToString())
                                                  .ToDictionary(ap => ap.Key.ToString(), ap => ap.Value)
                                                  .ToDictionary(ap => ap.Key,
                                                                ap => (properties.ListItem != null &&
                                                                         properties.ListItem.Fields.Cast<SPField>()
                                                                            .Any(f => f.InternalName == ap.Key) ?
                                                                             properties.ListItem[ap.Key] : 
                                                                             null)
                                                            );
                        break;
                }

                // Callbacks run under the web's locale as UI culture, and the setting stays on the
                // thread after ProcessEvent returns.
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(eventWeb.CurrencyLocaleID);

                // Every callback runs inside this delegate, privileged or not; the delegate
                // receives the elevated web and the item as seen through it.
                Permissions.RunWithElevatedPrivileges(properties.SiteId, eventWeb.ID, properties.ListItem,
                                                      (elevatedWeb, privilegedListItem) =>
                                                          {
                                                              // Checked-out items yield no privileged entity
                                                              var privilegedEntity = properties.ListItem.IsCheckedOut() ? null : properties.GetEntity(privilegedListItem, elevatedWeb, entityAssembly);

                                                              // With no configs for this event type, no callback
                                                              // runs and nothing is saved.
                                                              if (ItemEvents.ContainsKey(properties.EventType))
                                                              {
                                                                  // Configs run in ascending Priority order, as stored
                                                                  // by AddItemEventConfig.
                                                                  foreach (var itemEvent in ItemEvents[properties.EventType])
                                                                  {
                                                                      if (IsMatchingItemEvent(itemEvent, changedFields.Keys, contentTypeId))
                                                                      {
                                                                          // A privileged config gets the privileged entity and
                                                                          // elevated web, the others get the caller's entity
                                                                          // and eventWeb. For a checked-out item the
                                                                          // privileged entity is null.
                                                                          var args = new ItemEventArgs(itemEvent.Privileged ? privilegedEntity : entity, changedFields, itemEvent.Privileged ? elevatedWeb : eventWeb, properties);

                                                                          try
                                                                          {
                                                                              itemEvent.Callback(args);
                                                                          }
                                                                          catch (Exception ex)
                                                                          {
                                                                              // If callback fails -> cancel...
                                                                              properties.Cancel = true;
                                                                              // Rethrowing after setting Cancel and ErrorMessage
                                                                              // stops the loop: later callbacks do not run and
                                                                              // neither SystemUpdate call is reached.
                                                                              properties.ErrorMessage = ex.Message;

                                                                              throw;
                                                                          }

                                                                          // DoUpdate is only recorded here; each entity is
                                                                          // saved once after the loop, however many callbacks
                                                                          // asked.
                                                                          if (args.DoUpdate)
                                                                          {
                                                                              if (args.EnableEvents)
                                                                              {
                                                                                  // One callback asking for events is enough to make
                                                                                  // both saves run with enableEvents set.
                                                                                  enableEvents = true;
                                                                              }

                                                                              if (itemEvent.Privileged)
                                                                              {
                                                                                  doPrivilegedUpdate = true;
                                                                              }
                                                                              else
                                                                              {
                                                                                  doUpdate = true;
                                                                              }
                                                                          }

                                                                          if (args.Cancel)
                                                                          {
                                                                              properties.Cancel = true;
                                                                              properties.ErrorMessage = args.CancelErrorMessage;
                                                                              // The status depends only on whether a message was
                                                                              // given: with a message it is CancelWithError,
                                                                              // without one CancelNoError.
                                                                              properties.Status = string.IsNullOrEmpty(args.CancelErrorMessage)
                                                                                                      ? SPEventReceiverStatus.CancelNoError
                                                                                                      : SPEventReceiverStatus.CancelWithError;

                                                                              // Cancelling discards updates requested by earlier
                                                                              // callbacks too, and break skips all later configs.
                                                                              doUpdate = doPrivilegedUpdate = false;
                                                                              break;
                                                                          }
                                                                      }
                                                                  }

                                                                  if (doUpdate)
                                                                  {
                                                                      // Saving happens after all matching callbacks, so
                                                                      // their changes to the shared entity go out in one
                                                                      // SystemUpdate.
                                                                      entity.SystemUpdate(enableEvents);
                                                                  }

                                                                  // The null check covers checked-out items, which
                                                                  // have no privileged entity.
                                                                  if (doPrivilegedUpdate && privilegedEntity != null)
                                                                  {
                                                                      privilegedEntity.SystemUpdate(enableEvents);
                                                                  }
                                                              }
                                                          });
            }
        }


        /// <summary>
        /// Compares a posted value with the stored one according to the field's value type. Fields
        /// the list does not have count as unchanged, and an InvalidCastException counts as a
        /// change.
        /// </summary>
        private bool IsChanged(string fieldName, object value, SPListItem listItem)
        {
            // Without a stored item, any posted value whose text is non-empty counts as changed.
            if (listItem == null)
            {
                // New item, won't cause "IsChanged" then as the values are already set in the object!

                return !string.IsNullOrEmpty(value.ToString());
            }


            SPField f;
            Type ft;

            try
            {
                // GetFieldByInternalName throws ArgumentException for an unknown name, so such
                // posted keys drop out of changedFields.
                f = listItem.Fields.GetFieldByInternalName(fieldName);
                ft = f.FieldValueType;
            }
            catch (ArgumentException)
            {
                // If field not in list...
                
                return false;
            }

            try
            {
                #region DateTime

                // Dates are compared after SafeCast. An empty posted value is a change only when
                // the stored value casts to something other than DateTime.MinValue.
                if (ft == typeof (DateTime))
                {
                    // If new value is null or empty, it means that DateTime value will be reset
                    if (string.IsNullOrEmpty(Convert.ToString(value)))
                    {
                        // If saved value is filled, then this indicates a change ... otherwise not

                        return Conversion.SafeCast<DateTime>(listItem[fieldName]) != DateTime.MinValue;
                    }    

                    return !Conversion.SafeCast<DateTime>(listItem[fieldName]).Equals(Conversion.SafeCast<DateTime>(Convert.ToString(value)));
                }

                #endregion

                #region bool

                // "true" and "false" parse directly. Otherwise the integer 1 means true and any
                // other integer means false; unparseable text also means false. Example: posted
                // "1" against a stored false gives a change.
                if (ft == typeof (bool))
                {
                    bool bln = false;

                    if (!bool.TryParse(Convert.ToString(value), out bln))
                    {
                        int number = 0;

                        if (Int32.TryParse(Convert.ToString(value), out number))
                            bln = (number == 1 ? true : false);
                    }

                    return bln != Convert.ToBoolean(listItem[fieldName]);
                }

                #endregion

                #region LookupOrPerson

                // Only LookupId is compared, so a changed display text alone is no change: "3;#A"
                // against "3;#B" both give id 3. If either side is not a valid lookup string, the
                // field counts as unchanged.
                if (ft == typeof (SPFieldLookupValue) ||
                    ft == typeof (SPFieldUserValue))
                {
                    if (!IsValidLookupValue(Convert.ToString(listItem[fieldName])) || !IsValidLookupValue(Convert.ToString(value)))
                        return false;

                    return new SPFieldLookupValue(Convert.ToString(value)).LookupId != new SPFieldLookupValue(Convert.ToString(listItem[fieldName])).LookupId;
                }

                #endregion

                #region LookupOrPersonMulti

                // User collections are read as lookup collections. SequenceEqual compares element
                // by element in order, so the same values in a different order count as a change.
                if (ft == typeof (SPFieldLookupValueCollection) || ft == typeof (SPFieldUserValueCollection))
                {
                    var rightHandSide = new SPFieldLookupValueCollection(Convert.ToString(value));
                    var leftHandSide = new SPFieldLookupValueCollection(Convert.ToString(listItem[fieldName]));

                    return !rightHandSide.SequenceEqual(leftHandSide, new LookupComparer());
                }

                #endregion

                // Rich text is compared as plain text after ConvertSimpleHtmlToText, so
                // differences only in markup that this conversion removes do not count.
                if (f.Type == SPFieldType.Note && (f as SPFieldMultiLineText).RichText)
                {
                    // An empty stored value reads as "", so it can be compared with a posted text.
                    var storedValue = Conversion.SafeCast<string>(listItem[fieldName]) ?? string.Empty;

                    if (string.IsNullOrEmpty(storedValue) && string.IsNullOrEmpty(Convert.ToString(value)))
                    {
                        return false;
                    }

                    storedValue = SPHttpUtility.ConvertSimpleHtmlToText(storedValue, storedValue.Length);
                    
                    var postedValue = Convert.ToString(value);

                    postedValue = SPHttpUtility.ConvertSimpleHtmlToText(postedValue, postedValue.Length);

                    return storedValue != postedValue;
                }

                #region normal string

                // Every other type is compared as a string, and null and "" are treated as equal.
                var str = Conversion.SafeCast<string>(listItem[fieldName]);

                if (string.IsNullOrEmpty(str) && string.IsNullOrEmpty(Convert.ToString(value)))
                {
                    return false;
                }

                return str != Convert.ToString(value);
 
                #endregion
            }
            catch (InvalidCastException)
            {
                // A value that cannot be cast to the field's expected type is reported as changed.
                return true;
            }
        }

        /// <summary>
        /// The parsed value is discarded; any exception from the SPFieldLookupValue constructor
        /// makes the string invalid.
        /// </summary>
        private bool IsValidLookupValue(string value)
        {
            try
            {
                new SPFieldLookupValue(value);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Both tests must pass. For content type, no ids, or any id that is a parent of the item's
        /// type, passes. For fields, no OnChangedFields passes; otherwise All or Any is used by
        /// AllChangedFieldsMustMatch. Example: with {Title, Status} configured and only Title
        /// changed, Any matches but All does not.
        /// </summary>
        private bool IsMatchingItemEvent(ItemEventConfig itemEvent, IEnumerable<string> changedFields, SPContentTypeId contentTypeId)
        {
            return (
                        itemEvent.ContentTypeIDs == null || itemEvent.ContentTypeIDs.Count() == 0 ||
                        itemEvent.ContentTypeIDs.Any(c => c.IsParentOf(contentTypeId))
                   )
                   &&
                   (
                        (itemEvent.OnChangedFields != null && itemEvent.OnChangedFields.Count() > 0) ? 
                        (
                            (itemEvent.AllChangedFieldsMustMatch && itemEvent.OnChangedFields.All(cf => changedFields.Contains(cf))) ||
                            (!itemEvent.AllChangedFieldsMustMatch && itemEvent.OnChangedFields.Any(cf => changedFields.Contains(cf)))
                        ) :
                        true
                   );
        }

        #endregion

        #region Receiver Callbacks

        /// <summary>
        /// Only an event with a list item reaches ProcessEvent.
        /// </summary>
        public override void ItemAdded(SPItemEventProperties properties)
        {
            // Overriden in order to respond to executions after the event.
            base.ItemAdded(properties);

            // If ListItem is null, the event was not actually caused by the user.
            if (properties.ListItem != null)
            {
                ProcessEvent(properties);
            }
        }

        /// <summary>
        /// Runs ProcessEvent without a ListItem check.
        /// </summary>
        public override void ItemAdding(SPItemEventProperties properties)
        {
            // Overriden in order to respond to executions before the event.
            base.ItemAdding(properties);

            ProcessEvent(properties);
        }

        /// <summary>
        /// With no ListItem the event is ignored and no callback runs.
        /// </summary>
        public override void ItemDeleting(SPItemEventProperties properties)
        {
            // Overriden in order to respond to executions before the event.
            base.ItemDeleting(properties);

            // If ListItem is null, the event was not actually caused by the user (probably by a list template being removed from the site.)
            if (properties.ListItem != null)
            {
                ProcessEvent(properties);
            }
        }

        /// <summary>
        /// No ListItem check here; ProcessEvent also skips the LimitToContentType filter for this
        /// event type.
        /// </summary>
        public override void ItemDeleted(SPItemEventProperties properties)
        {
            // Overriden in order to respond to executions after the event; the item is gone then.
            base.ItemDeleted(properties);

            ProcessEvent(properties);
        }

        /// <summary>
        /// As with ItemAdded, only an event that carries a list item is processed.
        /// </summary>
        public override void ItemUpdated(SPItemEventProperties properties)
        {
            // Overriden in order to respond to executions after the event.
            base.ItemUpdated(properties);

            // If ListItem is null, the event was not actually caused by the user (probably by a list template being removed from the site.)
            if (properties.ListItem != null)
            {
                ProcessEvent(properties);
            }
        }

        /// <summary>
        /// Guarding on ListItem means IsChanged is reached in the updating case only with an item
        /// to compare against.
        /// </summary>
        public override void ItemUpdating(SPItemEventProperties properties)
        {
            // Overriden in order to respond to executions before the event.
            base.ItemUpdating(properties);

            // If ListItem is null, the event was not actually caused by the user.
            if (properties.ListItem != null)
            {
                ProcessEvent(properties);
            }
        }

        #endregion
    }
}
