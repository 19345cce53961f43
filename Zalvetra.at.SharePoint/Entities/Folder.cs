using Microsoft.SharePoint;

namespace Zalvetra.at.SharePoint.Entities
{
    /// <summary>
    /// a folder - the base of the folder branch 0x0120, e.g. DocumentSet
    /// </summary>
    [ContentType(CTYPE_ID)]
    public class Folder : Item
    {
        /// <summary>
        /// The SharePoint Folder Content Type Id
        /// </summary>
        public new const string CTYPE_ID = "0x0120";
        public new static readonly SPContentTypeId CTypeId = new SPContentTypeId(CTYPE_ID);

        public Folder(int id, string title) : base(id, title) { }
        public Folder(int id, string title, SPList list) : base(id, title, list) { }
        public Folder(SPItemEventProperties eventProperties, SPWeb web) : base(eventProperties, web) { }
        public Folder(SPListItem listItem) : base(listItem) { }
        public Folder(SPItemEventProperties eventProperties, SPListItem listItem, SPWeb web) : base(eventProperties, listItem, web) { }
    }
}
