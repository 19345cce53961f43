using System.Collections.Generic;

using Microsoft.SharePoint;

namespace Zalvetra.at.SharePoint.Utils
{
    /// <summary>
    /// Compares two SPFieldLookupValue - needed for Linq operations like Contains
    /// </summary>
    public class LookupComparer : IEqualityComparer<SPFieldLookupValue>
    {
        ///<summary>
        /// Compares the two given objects
        /// </summary>
        public bool Equals(SPFieldLookupValue value1, SPFieldLookupValue value2)
        {
            // Only LookupId is compared, so two values with the same id but different display text
            // are equal.
            return value1.LookupId == value2.LookupId; 
        }
        ///<summary>
        /// Returns the hashcode of the given object.
        /// </summary>
        public int GetHashCode(SPFieldLookupValue value)
        {   
            // Hashes the same id Equals compares, keeping the two consistent.
            return value.LookupId.GetHashCode();
        }
    }
}
