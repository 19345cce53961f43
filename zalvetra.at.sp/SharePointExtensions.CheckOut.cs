using Microsoft.SharePoint;

namespace zalvetra.at.sp
{
    // The part of SharePointExtensions that Security/Permissions needs; the rest of the class stays
    // out of the build (see the project file).
    public static partial class SharePointExtensions
    {
        public static bool IsCheckedOut(this SPListItem listItem)
        {
            return listItem != null && listItem.File != null && listItem.File.CheckedOutBy != null;
        }
    }
}
