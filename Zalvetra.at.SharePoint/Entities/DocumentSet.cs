/*
 * Binds a folder-based entity to the content type ID held in CTYPE_ID through the ContentType
 * attribute, and passes every constructor form straight to Folder unchanged.
 */
using Microsoft.SharePoint;

namespace Zalvetra.at.SharePoint.Entities
{
    [ContentType(CTYPE_ID)]
    public class DocumentSet : Folder
    {
        public const string CTYPE_ID = "0x0120D520";
        /// <summary>
        /// Built once from the same string the attribute uses, so the typed ID and the attribute
        /// value cannot drift apart.
        /// </summary>
        public static readonly SPContentTypeId CTypeId = new SPContentTypeId(CTYPE_ID);

        public DocumentSet(int id, string title) : base(id, title) { }
        public DocumentSet(int id, string title, SPList list) : base(id, title, list) { }
        public DocumentSet(SPItemEventProperties eventProperties, SPWeb web) : base(eventProperties, web) { }
        public DocumentSet(SPListItem listItem) : base(listItem) { }
        public DocumentSet(SPItemEventProperties eventProperties, SPListItem listItem, SPWeb web) : base(eventProperties, listItem, web) { }

    }
}
