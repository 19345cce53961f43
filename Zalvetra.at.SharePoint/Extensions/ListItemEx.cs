/*
 * Adds null-tolerant helpers for reading a list item's checkout state and resolving a lookup value
 * to its item.
 */
using Microsoft.SharePoint;

namespace Zalvetra.at.SharePoint.Extensions
{
    public static class ListItemEx
    {
        public static bool IsCheckedOut(this SPListItem listItem)
        {
            // A null item or an item without a file returns false instead of throwing.
            return listItem != null
                && listItem.File != null
                && listItem.File.CheckedOutByUser != null;
        }

        public static SPListItem GetListItem(this SPFieldLookupValue lookupValue, SPList list)
        {
            // Any exception, including one from a null list, yields null.
            try
            {
                return list.GetItemById(lookupValue.LookupId);
            }
            catch
            {
                return null;
            }
        }
    }
}
