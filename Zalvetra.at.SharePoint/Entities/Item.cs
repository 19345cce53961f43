using System;

using Microsoft.SharePoint;


namespace Zalvetra.at.SharePoint.Entities
{
    /// <summary>
    /// a normal item - treat it as an entity
    /// </summary>
    [ContentType(CTYPE_ID)]
    public class Item : Entity
    {
        /// <summary>
        /// The Sharepoint Item Content Type Id
        /// </summary>
        public const string CTYPE_ID = "0x01";

        /// <summary>
        /// The SharePoint Item Content Type SPContentTypeId
        /// </summary>
        public static readonly SPContentTypeId CTypeId = new SPContentTypeId(CTYPE_ID);

        /// <summary>
        /// Each constructor only forwards to Entity. Subclasses repeat this same set, so any entity
        /// can be built from an id and title, a list, a list item or event properties.
        /// </summary>
        public Item(int id, string title) : base(id, title)
        {
        }

        public Item(int id, string title, SPList list) : base(id, title, list)
        {
        }

        public Item(SPItemEventProperties eventProperties, SPWeb web) : base(eventProperties, web)
        {
        }

        public Item(SPListItem listItem) : base(listItem)
        {
        }

        public Item(SPItemEventProperties eventProperties, SPListItem listItem, SPWeb web) : base(eventProperties, listItem, web)
        {
        }
    }
}
