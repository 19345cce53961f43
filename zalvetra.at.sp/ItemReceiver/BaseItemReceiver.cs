/*
 * Dispatches SharePoint list item events to registered callbacks. Subclasses register
 * ItemEventConfig entries through AddItemEventConfig, which files each one under every event type
 * it lists, sorted by Priority. Each overridden event method hands its properties to ProcessEvent,
 * which corrects the content type id, applies the class-level content type filter, works out which
 * fields changed, and then runs the matching callbacks inside an elevated-privilege block.
 * Callbacks report back through ItemEventArgs whether the normal or the privileged entity needs
 * saving or whether the event must be cancelled, and the saves happen after all callbacks have
 * run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Microsoft.SharePoint;

using Microsoft.Practices.SPG.Common.Logging;
using Microsoft.Practices.SPG.Common.ServiceLocation;

using zalvetra.at.sp;
using zalvetra.at.sp.Security;
using zalvetra.at.sp.Tools;
using System.Threading;

namespace zalvetra.at.sp.ItemReceiver
{

    public abstract class BaseItemReceiver : SPItemEventReceiver
    {

        #region Properties

        /// <summary>
        /// Callbacks keyed by event type. AddItemEventConfig keeps each list in ascending Priority
        /// order, and ProcessEvent only reads it.
        /// </summary>
        protected Dictionary<SPEventReceiverType, List<ItemEventConfig>> ItemEvents { get; set; }

        #endregion


        #region Constructor

        public BaseItemReceiver()
        {
            ItemEvents = new Dictionary<SPEventReceiverType, List<ItemEventConfig>>();
        }

        #endregion


        #region Methods

        /// <summary>
        /// Registers one config under each of its EventTypes, creating the list on first use, so a
        /// config naming two event types appears in both lists.
        /// </summary>
        protected void AddItemEventConfig(ItemEventConfig itemEventConfig)
        {
            List<ItemEventConfig> itemEvents;

            foreach (var eventType in itemEventConfig.EventTypes)
            {
                if (ItemEvents.ContainsKey(eventType))
                    itemEvents = ItemEvents[eventType];
                else
                {
                    itemEvents = new List<ItemEventConfig>();
                    ItemEvents.Add(eventType, itemEvents);
                }

                // Finds the first entry with a strictly higher Priority and inserts before it, so
                // lower numbers run first and equal priorities keep registration order. Example:
                // priorities 1, 5, 5, 9 plus a new 5 give pos 3, producing 1, 5, 5, new 5, 9.
                var pos = 0;

                for (pos = 0; pos < itemEvents.Count; pos++)
                    if (itemEventConfig.Priority < itemEvents[pos].Priority)
                        break;
                
                itemEvents.Insert(pos, itemEventConfig);

            }

        }

        #endregion


        #region Public Methods

        /// <summary>
        /// Runs the whole pipeline for one event; returning early at the content type filter also
        /// skips the closing trace message.
        /// </summary>
        protected virtual void ProcessEvent(SPItemEventProperties properties)
        {
            #region Using

            var logger = SharePointServiceLocator
                .Current.GetInstance<ILogger>();

            logger.TraceToDeveloper(string.Format("Start processing {0} ...", properties.EventType.ToString()), "ItemEventProcessing");

            #endregion


            using (var web = properties.OpenWeb())
            {
                var contentType = Convert.ToString(properties.AfterProperties["ContentType"]);
                var contentTypeId = Convert.ToString(properties.AfterProperties["ContentTypeId"]);

                // When both the content type name and id arrive in the after-properties, the id is
                // checked against the list. If it is not found, or it names a different type while
                // the list has one with the given name, the type is looked up by name and its id
                // written back, so the name wins when the two disagree.
                if (!string.IsNullOrEmpty(contentType) && !string.IsNullOrEmpty(contentTypeId))
                {
                    var ct = SharePointExtensions.GetContentType(web.Lists[properties.ListId].ContentTypes, new SPContentTypeId(contentTypeId));

                    if (ct == null || (contentType != ct.Name && web.Lists[properties.ListId].ContentTypes[contentType] != null))
                    {
                        ct = !string.IsNullOrEmpty(contentType) ? web.Lists[properties.ListId].ContentTypes[contentType] : web.Lists[properties.ListId].ContentTypes[0];

                        if (ct != null)
                            properties.AfterProperties["ContentTypeId"] = ct.Id.ToString();
                    }
                }

                #region Variables

                var doUpdate = false;
                var doPrivilegedUpdate = false;
                var enableEvents = false;

                // The non-privileged entity is built before filtering because its ContentTypeId
                // drives both the class filter and the per-config filter.
                var entity = Entities.BaseEntity.GetEntity(web, properties);

                #endregion


                #region 1. ContentType Filter

                // A receiver class carrying LimitToContentTypeAttribute ignores items whose
                // content type has none of the listed ids as a parent; without the attribute every
                // content type passes.
                var limitToContentTypeAttributes = GetType().GetCustomAttributes(typeof(LimitToContentTypeAttribute), true).Cast<LimitToContentTypeAttribute>();

                if (limitToContentTypeAttributes.Count() > 0)
                {
                    var doesLimitToContentType = limitToContentTypeAttributes
                        .Any(l => l.ContentTypeIds
                            .Any(cid => cid.IsParentOf(entity.ContentTypeId)));

                    if (!doesLimitToContentType)
                        return;
                }

                #endregion


                #region 2. ItemEvents processing

                // get the changed fields
                Dictionary<string, object> changedFields = null;

                // After-properties are flattened into a key-sorted dictionary whose keys become
                // the changed-field names that configs filter on.
                var afterProperties = properties.AfterProperties.Cast<DictionaryEntry>().OrderBy(ap => ap.Key.ToString()).ToDictionary(ap => ap.Key.ToString(), ap => ap.Value);

                switch (properties.EventType)
                {
                    // On updating, only keys that IsChanged reports as different are kept, each
                    // mapped to the value still stored on the item, or to null when the item has
                    // no field with that internal name.
                    case SPEventReceiverType.ItemUpdating:
                        changedFields = afterProperties
                            .Where(ap => IsChanged(ap.Key, ap.Value, properties.ListItem))
                            .ToDictionary(ap => ap.Key, ap => properties.ListItem != null && properties.ListItem.Fields.Cast<SPField>().Any(f => f.InternalName == ap.Key) ? properties.ListItem[ap.Key] : null);
                        break;
                    case SPEventReceiverType.ItemAdding:
                    case SPEventReceiverType.ItemAdded:
                        // On adding and added, every submitted key counts as changed with no
                        // previous value.
                        changedFields = afterProperties.ToDictionary(ap => ap.Key, ap => (object)null);
                        break;
                    case SPEventReceiverType.ItemDeleting:
                    case SPEventReceiverType.ItemDeleted:
                        // Deletes have no changed fields, so a config that lists OnChangedFields
                        // never matches a delete.
                        changedFields = new Dictionary<string, object>();
                        break;
                    case SPEventReceiverType.ItemUpdated:
                    default:
                        // Updated and any other event type treat every submitted key as changed
                        // and map it to the item's current value.
                        changedFields = afterProperties.ToDictionary(ap => ap.Key, ap => properties.ListItem != null && properties.ListItem.Fields.Cast<SPField>().Any(f => f.InternalName == ap.Key) ? properties.ListItem[ap.Key] : null);
                        break;
                }

                // Sets the thread's UI culture to the web's locale before callbacks run, so
                // culture-dependent resources they load follow the web's language.
                Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(web.Locale.LCID);

                Permissions.RunWithElevatedPrivileges(properties.SiteId, web.ID, properties.ListItem, delegate(SPWeb privilegedWeb, SPListItem privilegedListItem)
                {
                    // No privileged entity is built for a checked-out item, so privileged
                    // callbacks then receive a null entity and no privileged save happens.
                    var privilegedEntity = SharePointExtensions.IsCheckedOut(properties.ListItem) ? null : Entities.BaseEntity.GetEntity(privilegedWeb, properties, privilegedListItem);
                    
                    if (ItemEvents.ContainsKey(properties.EventType))
                    {
                        foreach (var eventConfig in ItemEvents[properties.EventType].Where(e => IsMatchingItemEvent(e, changedFields.Keys, entity.ContentTypeId)))
                        {
                            logger.TraceToDeveloper(string.Format("... found event handler {0}", eventConfig.ToString()), "ItemEventProcessing");

                            // Privileged configs get the elevated web and entity, the others get
                            // the ones opened from the event properties.
                            var itemEventArgs = new ItemEventArgs(eventConfig.Privileged ? privilegedEntity : entity, changedFields, eventConfig.Privileged ? privilegedWeb : web, properties);

                            //Exception Handling
                            try
                            {
                                eventConfig.Callback(itemEventArgs);
                            }
                            catch (Exception e)
                            {                                    
                                // A throwing callback cancels the event with the exception's
                                // message and rethrows, so later callbacks and both saves are
                                // skipped.
                                properties.Cancel = true;
                                properties.ErrorMessage = e.Message;
                                throw e;
                            }
                            

                            // Update requests are only collected here; EnableEvents from any
                            // requesting callback applies to both saves below.
                            if (itemEventArgs.DoUpdate)
                            {
                                if (itemEventArgs.EnableEvents)
                                    enableEvents = true;

                                if (eventConfig.Privileged)
                                    doPrivilegedUpdate = true;
                                else
                                    doUpdate = true;
                            }

                            if (itemEventArgs.Cancel)
                            {
                                // Cancelling reports CancelNoError when no message is given and
                                // CancelWithError otherwise, discards the updates already
                                // requested by earlier callbacks and stops the loop.
                                properties.Cancel = true;
                                properties.ErrorMessage = itemEventArgs.CancelErrorMessage;
                                properties.Status = string.IsNullOrEmpty(itemEventArgs.CancelErrorMessage)
                                    ? SPEventReceiverStatus.CancelNoError
                                    : SPEventReceiverStatus.CancelWithError;

                                doUpdate = doPrivilegedUpdate = false;
                                break;
                            }

                        }

                        // Each entity is saved at most once, after all callbacks, with
                        // SystemUpdate; nothing is saved when no config is registered for this
                        // event type.
                        if (doUpdate)
                        {
                            entity.SystemUpdate(enableEvents);
                        }

                        if (doPrivilegedUpdate && privilegedEntity != null)
                        {
                            privilegedEntity.SystemUpdate(enableEvents);
                        }

                    }
                });

                #endregion
            }

            #region Using

            logger.TraceToDeveloper(string.Format("Finished processing {0}", properties.EventType.ToString()), "ItemEventProcessing");
            
            #endregion
        }

        #endregion


        #region Validation Methods

        /// <summary>
        /// Decides, per field type, whether a submitted value differs from the one stored on the
        /// item. Keys that are not fields of the item's list count as unchanged.
        /// </summary>
        private bool IsChanged(string fieldName, object value, SPListItem listItem)
        {
            if (listItem == null)
                return !string.IsNullOrEmpty(value.ToString());

            SPField field;
            Type valueType;

            try
            {
                field = listItem.Fields.GetFieldByInternalName(fieldName);
                valueType = field.FieldValueType;
            }
            catch(ArgumentException)
            {
                return false;
            }
            


            try
            {
                #region DateTime?
                if (valueType == typeof(DateTime))
                {
                    // An empty submitted date counts as a change unless the stored value casts to
                    // DateTime.MinValue.
                    if (string.IsNullOrEmpty(Convert.ToString(value)))
                        return Conversion.SafeCast<DateTime>(listItem[fieldName]) != DateTime.MinValue;

                    return !Conversion.SafeCast<DateTime>(listItem[fieldName]).Equals(Conversion.SafeCast<DateTime>(Convert.ToString(value)));
                }
                #endregion

                #region Bool / Yes-No?
                if (valueType == typeof(bool))
                {
                    // The submitted value may be true/false text or a number, and only 1 maps to
                    // true, so "1" against a stored false is a change and "0" against false is
                    // not.
                    var boolValue = false;

                    if (!bool.TryParse(Convert.ToString(value), out boolValue))
                    {
                        var intValue = 0;

                        if (int.TryParse(Convert.ToString(value), out intValue))
                            boolValue = intValue == 1 ? true : false;
                    }

                    return boolValue != Convert.ToBoolean(listItem[fieldName]);
                }
                #endregion

                #region Single Lookup?
                else if (valueType == typeof(Microsoft.SharePoint.SPFieldLookupValue) || valueType == typeof(Microsoft.SharePoint.SPFieldUserValue))
                {
                    // Lookups compare only the id, so "3;#Vienna" against "3;#Wien" is unchanged.
                    // If either side cannot be parsed as a lookup value, the field counts as
                    // unchanged.
                    if (!IsValidLookupValue(Convert.ToString(listItem[fieldName])) || !IsValidLookupValue(Convert.ToString(value)))
                        return false;

                    return new SPFieldLookupValue(Convert.ToString(value)).LookupId != new SPFieldLookupValue(Convert.ToString(listItem[fieldName])).LookupId;
                }
                #endregion

                #region Multi Lookup?
                else if (valueType == typeof(Microsoft.SharePoint.SPFieldLookupValueCollection) || valueType == typeof(Microsoft.SharePoint.SPFieldUserValueCollection))
                    return !(new SPFieldLookupValueCollection(Convert.ToString(value)).SequenceEqual(new SPFieldLookupValueCollection(Convert.ToString(listItem[fieldName])), new zalvetra.at.sp.Tools.LookupComparer()));

                #endregion

                else if (field.Type == Microsoft.SharePoint.SPFieldType.Note && ((SPFieldMultiLineText)field).RichText)
                {
                    // An empty stored value is compared as empty text.
                    var currentValue = Conversion.SafeCast<string>(listItem[fieldName]) ?? string.Empty;

                    if (string.IsNullOrEmpty(currentValue) && string.IsNullOrEmpty(Convert.ToString(value)))
                        return false;

                    // Rich text is reduced to plain text on both sides first, so differences only
                    // in markup do not count as changes.
                    currentValue = Microsoft.SharePoint.Utilities.SPHttpUtility.ConvertSimpleHtmlToText(currentValue, currentValue.Length);
                    var newValue = Convert.ToString(value);
                    newValue = Microsoft.SharePoint.Utilities.SPHttpUtility.ConvertSimpleHtmlToText(newValue, newValue.Length);

                    return currentValue != newValue;                   
                }
                else
                {
                    var currentValue = Conversion.SafeCast<string>(listItem[fieldName]);

                    // Null and empty text are treated as equal; otherwise the strings must match
                    // exactly.
                    if (string.IsNullOrEmpty(currentValue) && string.IsNullOrEmpty(Convert.ToString(value)))
                        return false;

                    return currentValue != Convert.ToString(value);
                }
            }
            catch (InvalidCastException)
            {
                // A value that cannot be cast for comparison is reported as changed.
                return true;
            }
        }

        /// <summary>
        /// Reports whether the text parses as a lookup value; any exception from the constructor
        /// means it does not.
        /// </summary>
        private bool IsValidLookupValue(string value)
        {
            try
            {
                var test = new SPFieldLookupValue(value);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A config matches when it names no content types or one of them is a parent of the item's
        /// type. It must then either list no fields, or, with AllChangedFieldsMustMatch, have all
        /// its fields among the changed ones, or otherwise have at least one among them. Example:
        /// fields Title and Status with only Title changed match only when
        /// AllChangedFieldsMustMatch is false.
        /// </summary>
        private bool IsMatchingItemEvent(ItemEventConfig itemEvent, IEnumerable<string> changedFields, SPContentTypeId contentTypeId)
        {

            // content type filter
            if (itemEvent.ContentTypeIDs == null || itemEvent.ContentTypeIDs.Count() == 0 || itemEvent.ContentTypeIDs.Any(c => c.IsParentOf(contentTypeId)))
            {
                // changed field filter
                if (itemEvent.OnChangedFields != null && itemEvent.OnChangedFields.Count() > 0)
                {
                    // changed fields must match
                    if (itemEvent.AllChangedFieldsMustMatch && itemEvent.OnChangedFields.All(cf => changedFields.Contains(cf)))
                        return true;

                    // at least one of the changed fields must match
                    if (!itemEvent.AllChangedFieldsMustMatch && itemEvent.OnChangedFields.Any(cf => changedFields.Contains(cf)))
                        return true;
                }

                else return true;
            }

            return false;
        }

        #endregion


        #region SPEventReceiver Methods
        /// <summary>
        /// Runs only when the event carries a list item, as do the deleting, updated and updating
        /// handlers.
        /// </summary>
        public override void ItemAdded(SPItemEventProperties properties)
        {
            base.ItemAdded(properties);

            if (properties.ListItem != null)
                ProcessEvent(properties);
        }

        public override void ItemAdding(SPItemEventProperties properties)
        {
            base.ItemAdding(properties);

            // Adding always processes, without the list item check the other handlers make.
            ProcessEvent(properties);
        }

        public override void ItemDeleting(SPItemEventProperties properties)
        {
            base.ItemDeleting(properties);

            if (properties.ListItem != null)
                ProcessEvent(properties);
        }

        public override void ItemUpdated(SPItemEventProperties properties)
        {
            base.ItemUpdated(properties);

            if (properties.ListItem != null)
                ProcessEvent(properties);
        }

        public override void ItemUpdating(SPItemEventProperties properties)
        {
            base.ItemUpdating(properties);

            if (properties.ListItem != null)
                ProcessEvent(properties);
        }
        #endregion

    }

}
