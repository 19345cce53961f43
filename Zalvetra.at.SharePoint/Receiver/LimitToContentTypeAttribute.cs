/*
 * Class attribute that may be repeated and is inherited. It turns each content type id string it
 * is given into an SPContentTypeId and keeps them in ContentTypeIds.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;

namespace Zalvetra.at.SharePoint.Receiver
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple=true, Inherited=true)]
    public class LimitToContentTypeAttribute : Attribute
    {
        public List<SPContentTypeId> ContentTypeIds;

        public LimitToContentTypeAttribute(params string[] ids)
        {
            ContentTypeIds = new List<SPContentTypeId>();
            foreach (string id in ids)
                ContentTypeIds.Add(new SPContentTypeId(id));
        }
    }
}
