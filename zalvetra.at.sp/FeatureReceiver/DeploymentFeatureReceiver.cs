/*
 * Static SharePoint provisioning helpers for an abstract feature receiver. They create or reuse
 * lists, register and remove item and e-mail event receivers, add lookup and lookup-picker fields
 * and attach them to chosen list content types, switch features on and off at web, site collection
 * and web application scope, reorder content type fields and strip characters from names. Most
 * helpers look up an existing list, field, receiver or feature first, create only what is missing,
 * then reapply their settings, so repeated calls converge on the same state. ActivateAndCreateList
 * and the Reactivate methods chain the feature helpers, and both lookup-field adders share
 * ContainsContentType to decide which content types carry the field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace zalvetra.at.sp.FeatureReceiver
{
    /// <summary>
    /// Derived feature receivers inherit these helpers; every member except ContainsField and
    /// DeleteAllLists is static, so no receiver instance is needed.
    /// </summary>
    public abstract class DeploymentFeatureReceiver : BaseFeatureReceiver
    {
        #region static List manipulation

        public static SPList CreateList(SPWeb web, string displayName, string description, string featureId, SPListTemplateType listType, bool onQuickLaunch, string url)
        {
            // A null or empty display name is rejected before the web's lists are searched or
            // changed.
            if (string.IsNullOrEmpty(displayName))
            {
                throw new ArgumentException("Display name is not optional.", "displayName");
            }

            //if the list already exists return that one
            SPList result = web.Lists.Cast<SPList>().FirstOrDefault(l => l.Title == displayName || l.RootFolder.Url == url);

            if (result == null)
            {
                // Lists.Add returns the new list's id, which is then used to fetch the SPList
                // object.
                var guid = web.Lists.Add(displayName, description, url, featureId, (int)listType, "100");
                result = web.Lists[guid];
            }

            // These settings are applied to reused lists as well as new ones, so calling again
            // with other flags updates an existing list.
            result.ContentTypesEnabled = true;
            result.OnQuickLaunch = onQuickLaunch;
            result.Update();

            return result;
        }

        public static SPList ActivateAndCreateList(SPWeb web, string displayName, string description, string featureId, SPListTemplateType listType, bool onQuickLaunch, string url)
        {
            // The feature is activated before the list is created, so the list template it
            // provides is available to Lists.Add.
            ActivateFeature(web, new Guid(featureId));

            return CreateList(web, displayName, description, featureId, listType, onQuickLaunch, url);
        }

        protected void DeleteAllLists()
        {
        }        

        #endregion

        #region Static Event Receiver

        public static void RegisterEventReceiver(SPList list, Type itemReceiverType)
        {
            // Iterates backwards because Delete removes the definition from the collection,
            // shifting the indexes of later entries.
            for (int i = list.EventReceivers.Count - 1; i >= 0; i--)
            {
                // Only definitions matching both the assembly full name and the class are removed,
                // so registering again replaces rather than duplicates this receiver's six
                // bindings, while receivers from other classes stay.
                if (list.EventReceivers[i].Assembly == itemReceiverType.Assembly.FullName && list.EventReceivers[i].Class == itemReceiverType.FullName)
                    list.EventReceivers[i].Delete();
            }
            AddEventReceiverDefinition(list, SPEventReceiverType.ItemAdding, itemReceiverType);
            AddEventReceiverDefinition(list, SPEventReceiverType.ItemAdded, itemReceiverType);
            AddEventReceiverDefinition(list, SPEventReceiverType.ItemUpdating, itemReceiverType);
            AddEventReceiverDefinition(list, SPEventReceiverType.ItemUpdated, itemReceiverType);
            AddEventReceiverDefinition(list, SPEventReceiverType.ItemDeleting, itemReceiverType);
            AddEventReceiverDefinition(list, SPEventReceiverType.ItemDeleted, itemReceiverType);
            // The list is updated once, after all six definitions have been added individually.
            list.Update();
        }

        public static void RemoveEventReceiver(SPList list, Assembly assembly)
        {
            for (int i = list.EventReceivers.Count - 1; i >= 0; i--)
            {
                if (assembly == null || list.EventReceivers[i].Assembly.Substring(0, list.EventReceivers[i].Assembly.IndexOf(",")).Trim() == assembly.GetName().Name)
                    list.EventReceivers[i].Delete();
            }
            list.Update();
        }

        public static void RemoveEventReceiver(SPList list)
        {
            // Passing null removes every event receiver on the list, including ones registered by
            // other assemblies.
            RemoveEventReceiver(list, null);
        }

        private static void AddEventReceiverDefinition(SPList list, SPEventReceiverType type, Type itemReceiverType)
        {
            SPEventReceiverDefinition definition = list.EventReceivers.Add();
            definition.Type = type;
            definition.Assembly = itemReceiverType.Assembly.FullName;
            definition.Class = itemReceiverType.FullName;
            // The assembly full name is also stored in the definition's Data property.
            definition.Data = itemReceiverType.Assembly.FullName;
            definition.Update();
        }

        public static void RegisterEMailReceiver(SPList list, Type itemReceiverType)
        {
            // Existing definitions are not removed first, so each call adds another EmailReceived
            // registration.
            list.EventReceivers.Add(SPEventReceiverType.EmailReceived, itemReceiverType.Assembly.FullName, itemReceiverType.FullName);
            list.Update();
        }

        #endregion

        #region static Field

        public static SPField AddLookupField(SPList list, string internalName, string displayName, string description, SPWeb lookupWeb, SPList lookupList, string lookupField, SPContentTypeId[] contentTypesToAddLookup, bool required, bool hidden, bool readOnly, bool allowMultiple, bool showInNew, bool showInEdit, bool showInDisplay)
        {
            // Delegates with isSealed set to false.
            return AddLookupField(list, internalName, displayName, description, lookupWeb, lookupList, lookupField, contentTypesToAddLookup, required, hidden, readOnly, allowMultiple, showInNew, showInEdit, showInDisplay, false);
        }
        public static SPField AddLookupField(SPList list, string internalName, string displayName, string description, SPWeb lookupWeb, SPList lookupList, string lookupField, SPContentTypeId[] contentTypesToAddLookup, bool required, bool hidden, bool readOnly, bool allowMultiple, bool showInNew, bool showInEdit, bool showInDisplay, bool isSealed)
        {
            SPFieldLookup lookup;
            // An existing field with this internal name is reused and reconfigured; the required
            // flag is only applied when the field is created here.
            if (list.Fields.ContainsField(internalName))
                lookup = list.Fields.GetFieldByInternalName(internalName) as SPFieldLookup;
            else
            {
                string result = list.Fields.AddLookup(internalName, lookupList.ID, lookupWeb.ID, required);
                // AddLookup returns the internal name SharePoint actually assigned; a different
                // name means the field could not be found by the requested name, so creation is
                // treated as failed.
                if (result != internalName) throw new SystemException("Unexpected internal name");
                lookup = (SPFieldLookup)list.Fields[internalName];
            }

            lookup.Title = displayName;
            lookup.Description = description;            
            lookup.LookupField = lookupField;
            lookup.Hidden = hidden;
            lookup.ReadOnlyField = readOnly;
            lookup.AllowMultipleValues = allowMultiple;
            lookup.ShowInNewForm = showInNew;
            lookup.ShowInEditForm = showInEdit;
            lookup.ShowInDisplayForm = showInDisplay;
            lookup.Sealed = isSealed;
            // Field settings are saved before the content type loop, which builds new field links
            // from the updated list field.
            lookup.Update(true);
            
            // Each list content type descending from any id in contentTypesToAddLookup gets a link
            // to the field, and every other one loses it. The array must not be null; an empty
            // array removes the field from all list content types.
            foreach (SPContentType type in list.ContentTypes)
            {
                if (!ContainsContentType(contentTypesToAddLookup, type))
                {
                    if (type.Fields.ContainsField(internalName))
                    {
                        SPFieldLink link = type.FieldLinks[internalName];
                        if (link != null)
                        {
                            type.FieldLinks.Delete(link.Id);
                            type.Update();
                        }
                    }
                }
                else
                {
                    if (!type.Fields.ContainsField(internalName))
                    {
                        // The link is built from the list field, not the site column, because the
                        // field was added to the list only.
                        type.FieldLinks.Add(new SPFieldLink(list.Fields.GetFieldByInternalName(internalName)));
                        type.Update();
                    }
                }
            }
            
            list.Update();
            
            return lookup;
        }

        public static zalvetra.at.sp.Fields.LookupPickerField AddLookupPickerField(SPList list, string internalName, string displayName, string description, SPWeb lookupWeb, SPList lookupList, string lookupField, SPContentTypeId[] contentTypesToAddLookup, bool required, bool hidden, bool readOnly, bool allowMultiple, bool showInNew, bool showInEdit, bool showInDisplay, string[] additionalSearchFields, string[] additionalDisplayFields, bool allowShowAll)
        {
            // Delegates with no content types to show.
            return AddLookupPickerField(list, internalName, displayName, description, lookupWeb, lookupList, lookupField, contentTypesToAddLookup, required, hidden, readOnly, allowMultiple, showInNew, showInEdit, showInDisplay, additionalSearchFields, additionalDisplayFields, allowShowAll, new string[]{});
        }

        public static zalvetra.at.sp.Fields.LookupPickerField AddLookupPickerField(SPList list, string internalName, string displayName, string description, SPWeb lookupWeb, SPList lookupList, string lookupField, SPContentTypeId[] contentTypesToAddLookup, bool required, bool hidden, bool readOnly, bool allowMultiple, bool showInNew, bool showInEdit, bool showInDisplay, string[] additionalSearchFields, string[] additionalDisplayFields, bool allowShowAll, string[] showContentTypes)
        {
            // Delegates with the default view scope.
            return AddLookupPickerField(list, internalName, displayName, description, lookupWeb, lookupList, lookupField, contentTypesToAddLookup, required, hidden, readOnly, allowMultiple, showInNew, showInEdit, showInDisplay, additionalSearchFields, additionalDisplayFields, allowShowAll, showContentTypes, SPViewScope.Default);
        }

        public static zalvetra.at.sp.Fields.LookupPickerField AddLookupPickerField(SPList list, string internalName, string displayName, string description, SPWeb lookupWeb, SPList lookupList, string lookupField, SPContentTypeId[] contentTypesToAddLookup, bool required, bool hidden, bool readOnly, bool allowMultiple, bool showInNew, bool showInEdit, bool showInDisplay, string[] additionalSearchFields, string[] additionalDisplayFields, bool allowShowAll, string[] showContentTypes, SPViewScope scope)
        {
            // Delegates without a new-item link and with no link text.
            return AddLookupPickerField(list, internalName, displayName, description, lookupWeb, lookupList, lookupField, contentTypesToAddLookup, required, hidden, readOnly, allowMultiple, showInNew, showInEdit, showInDisplay, additionalSearchFields, additionalDisplayFields, allowShowAll, showContentTypes, scope, false, null);
        }

        public static zalvetra.at.sp.Fields.LookupPickerField AddLookupPickerField(SPList list, string internalName, string displayName, string description, SPWeb lookupWeb, SPList lookupList, string lookupField, SPContentTypeId[] contentTypesToAddLookup, bool required, bool hidden, bool readOnly, bool allowMultiple, bool showInNew, bool showInEdit, bool showInDisplay, string[] additionalSearchFields, string[] additionalDisplayFields, bool allowShowAll, string[] showContentTypes, SPViewScope scope, bool showNewLink, string newLinkText)
        {
            zalvetra.at.sp.Fields.LookupPickerField lookup;
            
            if (list.Fields.ContainsField(internalName))
                lookup = list.Fields.GetFieldByInternalName(internalName) as zalvetra.at.sp.Fields.LookupPickerField;
            else
            {
                // The display name and description are XML-escaped so quotes or ampersands cannot
                // break the schema attributes; the same internal name is used for both Name and
                // StaticName.
                string schema = string.Format(@"<Field Type=""{0}"" DisplayName=""{1}"" Name=""{2}"" StaticName=""{2}"" Description=""{3}"" SourceID=""2921FAA9-F8CC-4ff9-A728-1F197A7797DA""> </Field>",
                    "LookupPicker", System.Security.SecurityElement.Escape(displayName), internalName, System.Security.SecurityElement.Escape(description));
                // AddToNoContentType leaves content type membership to the loop below, and
                // AddFieldInternalNameHint asks SharePoint to use the Name attribute as the
                // internal name.
                string result = list.Fields.AddFieldAsXml(schema, false, SPAddFieldOptions.AddToNoContentType | SPAddFieldOptions.AddFieldInternalNameHint);

                if (result != internalName) throw new SystemException("Unexpected internal name");
                // A direct cast is used here, so a field of another type under this internal name
                // would throw.
                lookup = (zalvetra.at.sp.Fields.LookupPickerField)list.Fields.GetFieldByInternalName(internalName);
            }


            lookup.Title = displayName;
            lookup.Description = description;
            lookup.LookupField = lookupField;
            // The lookup target is stored as the list id's string form.
            lookup.LookupList = lookupList.ID.ToString();
            lookup.Required = required;
            lookup.Hidden = hidden;
            lookup.ReadOnlyField = readOnly;
            lookup.AllowMultipleValues = allowMultiple;
            lookup.ShowInNewForm = showInNew;
            lookup.ShowInEditForm = showInEdit;
            lookup.ShowInDisplayForm = showInDisplay;
            lookup.AllowShowAll = allowShowAll;
            lookup.AdditionalSearchFields = additionalSearchFields ?? new string[]{};
            // Display fields fall back to the search fields, then to an empty array: null display
            // fields with search fields ["Title","Code"] show both of those.
            lookup.AdditionalDisplayFields = additionalDisplayFields ?? additionalSearchFields ?? new string[]{};

            lookup.ContentTypes = showContentTypes;

            // The scope is stored as its enum name, for example SPViewScope.Default becomes
            // "Default".
            lookup.SearchScope = Convert.ToString(scope);
            lookup.ShowNewLink = showNewLink;
            // A null link text is stored as an empty string.
            lookup.NewLinkText = newLinkText == null ? string.Empty : newLinkText;

            lookup.Update(true);

            // Same content type rule as AddLookupField: descendants of the given ids gain a link,
            // all others lose it.
            foreach (SPContentType type in list.ContentTypes)
            {
                if (!ContainsContentType(contentTypesToAddLookup, type))
                {
                    if (type.Fields.ContainsField(internalName))
                    {
                        SPFieldLink link = type.FieldLinks[internalName];
                        if (link != null)
                        {
                            type.FieldLinks.Delete(link.Id);
                            type.Update();
                        }
                    }
                }
                else
                {
                    if (!type.Fields.ContainsField(internalName))
                    {
                        type.FieldLinks.Add(new SPFieldLink(list.Fields.GetFieldByInternalName(internalName)));
                        type.Update();
                    }
                }
            }

            list.Update();

            return lookup;
        }

        #endregion

        #region static Features


        #region Activate methods

        public static void ActivateFeature(SPWeb web, Guid featureId)
        {
            // Active features are matched by DefinitionId; an already active feature is left
            // untouched, so activation is not repeated.
            SPFeature feature = web.Features.Cast<SPFeature>().FirstOrDefault(f => f.DefinitionId == featureId);
            if (feature == null)
                web.Features.Add(featureId);
        }

        public static void ActivateFeature(SPSite site, Guid featureId)
        {
            SPFeature feature = site.Features.Cast<SPFeature>().FirstOrDefault(f => f.DefinitionId == featureId);
            if (feature == null)
                site.Features.Add(featureId);
        }

        public static void ActivateFeature(SPWebApplication webApp, Guid featureId)
        {
            SPFeature feature = webApp.Features.Cast<SPFeature>().FirstOrDefault(f => f.DefinitionId == featureId);
            if (feature == null)
                webApp.Features.Add(featureId);
        }

        #endregion

        #region Deactivate methods

        public static void DeactivateFeature(SPSite site, Guid featureId)
        {
            // Removal only happens when IsFeatueActivated finds the feature with a loaded
            // definition.
            if (IsFeatueActivated(site, featureId))
                site.Features.Remove(featureId);
        }

        public static void DeactivateFeature(SPWeb web, Guid featureId)
        {
            if (IsFeatueActivated(web, featureId))
                web.Features.Remove(featureId);
        }

        public static void DeactivateFeature(SPWebApplication webApp, Guid featureId)
        {
            if (IsFeatueActivated(webApp, featureId))
                webApp.Features.Remove(featureId);
        }

        #endregion

        #region Check methods

        public static bool IsFeatueActivated(SPSite site, Guid featureId)
        {
            // Features whose Definition is null are not counted, whereas ActivateFeature counts
            // them as present, so such a feature is neither added nor removed by these helpers.
            return site.Features.Cast<SPFeature>().Any(f => f.Definition != null && f.DefinitionId == featureId);
        }

        public static bool IsFeatueActivated(SPWeb web, Guid featureId)
        {
            return web.Features.Cast<SPFeature>().Any(f => f.Definition != null && f.DefinitionId == featureId);
        }

        public static bool IsFeatueActivated(SPWebApplication webApp, Guid featureId)
        {
            return webApp.Features.Cast<SPFeature>().Any(f => f.Definition != null && f.DefinitionId == featureId);
        }

        #endregion

        #region Reactivate methods

        /// <summary>
        /// Webfeature deaktivieren und dann wieder aktivieren, anscheinend notwendig bei neuerer Version
        /// </summary>
        public static void ReactivateFeature(SPWeb web, Guid featureId)
        {

            // Deactivation runs first so that activating again starts from a cleanly removed
            // feature.
            try
            {
                DeactivateFeature(web, featureId);
                ActivateFeature(web, featureId);
            }
            catch (Exception ex)
            {
                // Any exception is logged to operations and swallowed, so callers get no signal;
                // if deactivation succeeded and activation failed, the feature stays deactivated.
                var logger =
                    Microsoft.Practices.SPG.Common.ServiceLocation.SharePointServiceLocator.Current.
                        GetInstance<Microsoft.Practices.SPG.Common.Logging.ILogger>();
                logger.LogToOperations(ex);
            }

        }

        /// <summary>
        /// Same deactivate-then-activate sequence and logging as the web overload, at site
        /// collection scope.
        /// </summary>
        public static void ReactivateFeature(SPSite site, Guid featureId)
        {

            try
            {
                DeactivateFeature(site, featureId);
                ActivateFeature(site, featureId);
            }
            catch (Exception ex)
            {
                var logger =
                    Microsoft.Practices.SPG.Common.ServiceLocation.SharePointServiceLocator.Current.
                        GetInstance<Microsoft.Practices.SPG.Common.Logging.ILogger>();
                logger.LogToOperations(ex);
            }

        }

        #endregion

        #endregion

        #region static ContentType

        /// <summary>
        /// Reorders field in content type
        /// </summary>
        public static void Reorder(SPContentType cType, params string[] fieldNames)
        {
            // A null content type is ignored silently rather than throwing.
            if (cType == null)
                return;

            // The names are internal field names in the desired order.
            cType.FieldLinks.Reorder(fieldNames);
            cType.Update();
        }

        /// <summary>
        /// Returns true when any id in the set is a parent of the content type's id, so a single
        /// base id covers every content type derived from it.
        /// </summary>
        private static bool ContainsContentType(IEnumerable<SPContentTypeId> cTypeIds, SPContentType cType)
        {
            foreach (SPContentTypeId each in cTypeIds)
            {
                if (each.IsParentOf(cType.Id))
                    return true;
            }

            return false;
        }

        #endregion
        #region static bool Contains*

        /// <summary>
        /// Scans the list's fields and compares internal names only.
        /// </summary>
        public bool ContainsField(SPList list, string internalName)
        {
            return list.Fields.Cast<SPField>().Any(f => f.InternalName == internalName);
        }

        #endregion

        public static string RemoveIllegalChars(string name, bool isUrl)
        {
            // The low and high typographic double quotes are turned into the ASCII quote before
            // the illegal-character check runs.
            name = name.Replace("„", "\"");
            name = name.Replace("“", "\"");

            // Removes one illegal character per pass and searches again until the index is -1, so
            // indexes stay valid after each removal.
            for (int index = SPUrlUtility.IndexOfIllegalCharInUrlLeafName(name); index > -1; index = SPUrlUtility.IndexOfIllegalCharInUrlLeafName(name))
                name = name.Remove(index, 1);

            // For URLs, further punctuation is stripped: "v1.2+[a]" becomes "v12a".
            if (isUrl)
            {
                //für Bezeichnungsvorschläge
                name = name.Replace(".", "");
                name = name.Replace(",", "");
                name = name.Replace("+", "");
                name = name.Replace("[", "");
                name = name.Replace("]", "");
                name = name.Replace("'", "");
                name = name.Replace("=", "");
            }

            // Trimming runs in this order, so " _Name" keeps its underscore: TrimStart sees the
            // leading space first, and Trim then yields "_Name".
            name = name.TrimStart(new[] {'_'});
            name = name.TrimEnd(new[] {'.'});
            name = name.Trim();

            return name;
        }
    }
}
