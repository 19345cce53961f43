/*
 * Extension methods for SharePoint objects. They read list-item fields with type conversion,
 * enumerate all of an item's field values, map an item to an entity class through BaseEntity, find
 * a content type by id prefix, tell synchronous item events apart, and read an image URL stored in
 * a content type's XML documents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using System.Reflection;
using zalvetra.at.sp.Entities;
using zalvetra.at.sp.Tools;
using System.Xml.Linq;
using System.IO;
using System.Collections;

namespace zalvetra.at.sp
{
    public static partial class SharePointExtensions
    {
        /// <summary>
        /// A null field value gives default(T), for example 0 for int and null for string or int?.
        /// For example, a field holding the double 3.0 read as Get&lt;int?&gt; is not an int?, so
        /// it is converted to the int 3 and returned as int?.
        /// </summary>
        public static T Get<T>(this SPListItem listItem, string fieldName)
        {
            var val = listItem[fieldName];
            if (val == null) 
                return default(T);
            // Values already of type T are cast directly; anything else goes through
            // Convert.ChangeType (to the underlying type of a nullable T), which throws when no
            // conversion exists.
            return val is T? (T)val : (T)Convert.ChangeType(val, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
        }
		
		/// <summary>
		/// A lazy query that reads each value by field Id, in the order of listItem.Fields, when it
		/// is enumerated.
		/// </summary>
		public static IEnumerable<object> GetAll(this SPListItem listItem)
        {
            return from SPField f in listItem.Fields select listItem[f.Id];
        }

        public static IEntity GetEntity(this SPListItem listItem)
        {
            var method = System.Reflection.MethodInfo.GetCurrentMethod();
            // The assembly of the method that called GetEntity is passed to BaseEntity.GetEntity.
            // A call from inside this library throws, and the message names the method and the
            // assembly.
            var callingAssembly = Assembly.GetCallingAssembly();

            if (callingAssembly == Assembly.GetAssembly(typeof(SharePointExtensions)))
            {
                throw new InvalidOperationException(String.Format(Resources.ErrorDoNotInvokeMethod, method.Name, callingAssembly.FullName));
            }
            else
            {
                return BaseEntity.GetEntity(listItem, callingAssembly);
            }
        }

        /// <summary>
        /// The entity type comes from TEntity, which must have a parameterless constructor, so no
        /// calling-assembly lookup is done.
        /// </summary>
        public static TEntity GetEntity<TEntity>(this SPListItem listItem) where TEntity : IEntity, new() 
        {
            return BaseEntity.GetEntity<TEntity>(listItem);
        }
        
        #region ContentTypesExtensions

        /// <summary>
        /// Searches the spwweb.allposibleContenttype to get the corecct one with the correct id,
        /// instead of list1.Parentweb.ContentTypes
        /// </summary>
        /// <param name="cTypeCollection">The c type collection.</param>
        /// <param name="cTypeId">The c type id.</param>
        /// <returns></returns>
        public static SPContentType GetContentType(this SPContentTypeCollection cTypeCollection, SPContentTypeId cTypeId)
        {
            foreach (SPContentType ct in cTypeCollection)
            {
                // IsParentOf is also true for content types derived from cTypeId. The first match
                // in collection order is returned, which can be a child content type, and null is
                // returned when nothing matches.
                if (cTypeId.IsParentOf(ct.Id))
                {
                    return ct;
                }
            }
            return null;
        }

        #endregion

        /// <summary>
        /// Returns true of the event is a synchronous inbound event.
        /// </summary>
        /// <param name="eventProperties"></param>
        /// <returns></returns>
        public static bool IsSynchronousEvent(this SPItemEventProperties eventProperties)
        {
            // Only these six "-ing" events count as synchronous, so events such as ItemAdded
            // return false.
            return (eventProperties.EventType == SPEventReceiverType.ItemAdding) ||
                   (eventProperties.EventType == SPEventReceiverType.ItemUpdating) ||
                   (eventProperties.EventType == SPEventReceiverType.ItemDeleting) ||
                   (eventProperties.EventType == SPEventReceiverType.ItemCheckingIn) ||
                   (eventProperties.EventType == SPEventReceiverType.ItemCheckingOut) ||
                   (eventProperties.EventType == SPEventReceiverType.ItemUncheckingOut);
        }

        public static TField GetFieldValue<TField>(this SPListItem listItem, string fieldName)
        {
            var val = listItem[fieldName];

            // Unlike Get<T>, the conversion here is left entirely to Conversion.SafeCast.
            return Conversion.SafeCast<TField>(val);
        }

        public static string getImageUrl(this SPContentType cType)
        {
            // Expects an XML document whose root element carries a Url attribute. A missing
            // document or attribute gives String.Empty, while malformed XML makes XDocument.Parse
            // throw.
            if (!String.IsNullOrEmpty(cType.XmlDocuments["zalvetra.at/sp/Image"]))
            {
                var xml = XDocument.Parse(cType.XmlDocuments["zalvetra.at/sp/Image"]);
                if (xml.Root.Attribute("Url") == null)
                {
                    return String.Empty;
                }
                else
                {
                    return xml.Root.Attribute("Url").Value;
                }
            }
            else
            {
                return String.Empty;
            }
        }
    }
}
