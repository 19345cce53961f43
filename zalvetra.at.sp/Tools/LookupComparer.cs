/*
 * Compares SharePoint lookup values by LookupId alone, so values pointing to the same item match
 * even if their display text differs; hashing that same ID keeps them consistent.
 */
using System.Collections.Generic;
using Microsoft.SharePoint;

namespace zalvetra.at.sp.Tools
{
    public class LookupComparer : IEqualityComparer<SPFieldLookupValue>
    {
        public LookupComparer()
        {
        }

        public bool Equals(SPFieldLookupValue value1, SPFieldLookupValue value2)
        {
            return value1.LookupId == value2.LookupId;
        }

        public int GetHashCode(SPFieldLookupValue value)
        {
            return value.LookupId.GetHashCode();
        }
    }
}
