/*
 * Renders one query element that wraps a single field reference in an element named by the given
 * type.
 */
using System;

namespace Zalvetra.at.SharePoint.Utils
{
    public class QueryBuilderOperator : IQueryBuilderExpression
    {
        public string Type { get; set; }
        public string FieldRef { get; set; }

        public QueryBuilderOperator(string type, string fieldRef)
        {
            // Null and empty strings are both rejected with ArgumentNullException.
            if (string.IsNullOrEmpty(type))
            {
                throw new ArgumentNullException("type");
            }

            if (string.IsNullOrEmpty(fieldRef))
            {
                throw new ArgumentNullException("fieldRef");
            }

            this.Type = type;
            this.FieldRef = fieldRef;
        }

        public override string ToString()
        {
            // For example, type "IsNull" and fieldRef "Title" give <IsNull><FieldRef
            // Name="Title"/></IsNull>.
            return string.Format("<{0}><FieldRef Name=\"{1}\"/></{0}>", Type, FieldRef);
        }

        public bool IsEmpty()
        {
            // Returns false whatever Type and FieldRef currently hold.
            return false;
        }
    }
}
