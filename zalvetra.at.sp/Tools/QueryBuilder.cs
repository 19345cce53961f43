/*
 * Builds CAML for SPQuery. Its extension methods set ViewFields or add Where, OrderBy and GroupBy
 * tags to query.Query, and each returns the same query so calls chain. The operator factories
 * build expression objects whose ToString text Where places inside a Where tag, and And and Or
 * join several of them. Where and AddOrReplaceFieldRefs find an existing tag by regex and replace
 * or merge it, while the OrderBy overload taking operators only appends. The static Where entry
 * points start from a new SPQuery, optionally built from a view.
 */
using Microsoft.SharePoint;
using System;
using System.Text;
using System.Linq;
using System.Text.RegularExpressions;

namespace zalvetra.at.sp.Tools
{

    public static class QueryBuilder
    {
        #region SPQuery extensions

        public static SPQuery Select(this SPQuery query, params string[] fields)
        {
            // Replaces any earlier ViewFields rather than adding to them.
            query.ViewFields = GetFieldRefCollection(fields);
            return query;
        }

        /// <summary>
        /// Alias formethod <see cref="Select"/>
        /// </summary>
        public static SPQuery ViewFields(this SPQuery query, params string[] fields)
        {
            return Select(query, fields);
        }

        public static SPQuery Where(this SPQuery query, IQueryBuilderExpression expression)
        {
            return Where(query, expression, false);
        }

        /// <param name="reuseExistingWhere">If true and query already has where tag present, previous where tag will be merged with expression</param>
        public static SPQuery Where(this SPQuery query, IQueryBuilderExpression expression, bool reuseExistingWhere)
        {
            // A null or empty expression leaves the query untouched. This is how BeginsWith and
            // Contains drop their condition when given an empty value.
            if (expression != null && !expression.IsEmpty())
            {
                // The match is greedy and case-insensitive, so it runs from the first <Where> to
                // the last </Where> in the text.
                var regex = new Regex(@"\<Where\>.*\</Where\>", RegexOptions.IgnoreCase);
                if (regex.IsMatch(query.Query ?? string.Empty))
                {
                    string existingwhere = regex.Match(query.Query).ToString();
                    string expstr = expression.ToString();
                    // Example: with Query <Where><Eq>A</Eq></Where> and expression X, reuse gives
                    // <Where><And><Eq>A</Eq>X</And></Where>, while false replaces it with
                    // <Where>X</Where>.
                    if (reuseExistingWhere) expstr = string.Format("<And>{0}{1}</And>", existingwhere.Replace("<Where>", "").Replace("</Where>", ""), expstr);
                    // The new Where goes in through an evaluator, so "$" in values is taken literally.
                    query.Query = regex.Replace(query.Query, m => string.Format("<Where>{0}</Where>", expstr));
                }
                else query.Query += string.Format("<Where>{0}</Where>", expression.ToString());
            }
            return query;
        }

        public static SPQuery OrderBy(this SPQuery query, params QueryBuilderOrderByOperator[] expressions)
        {
            // Each call appends a new OrderBy tag rather than replacing one. A null array adds
            // nothing, and an empty array adds <OrderBy></OrderBy>.
            if (expressions != null)
            {
                string orderby = "";
                foreach (var exp in expressions)
                {
                    orderby += exp.ToString();
                }

                query.Query += string.Format("<OrderBy>{0}</OrderBy>", orderby);
            }
            return query;
        }

        public static SPQuery OrderBy(this SPQuery query, params string[] fields)
        {
            // Unlike the overload above, this one replaces an existing OrderBy tag.
            return AddOrReplaceFieldRefs(query, "OrderBy", fields);
        }

        public static SPQuery GroupBy(this SPQuery query, params string[] fields)
        {
            return AddOrReplaceFieldRefs(query, "GroupBy", fields);
        }


        #endregion

        #region Static entry points

        public static SPQuery Where(IQueryBuilderExpression expression)
        {
            // Starts from an empty SPQuery, so Query holds only the new Where tag.
            return Where(new SPQuery(), expression);
        }

        public static SPQuery Where(IQueryBuilderExpression expression, SPView view)
        {
            // SPQuery(view) starts from the view's query, and Where here runs without reuse, so a
            // Where taken from the view is replaced, not combined.
            return Where(new SPQuery(view), expression);
        }

        #endregion

        #region Operators

        public static QueryBuilderConnective And(params IQueryBuilderExpression[] exps)
        {
            return new QueryBuilderConnective("And", exps);
        }

        public static QueryBuilderConnective Or(params IQueryBuilderExpression[] exps)
        {
            return new QueryBuilderConnective("Or", exps);
        }

        public static IQueryBuilderExpression Eq<T>(string fieldRef, T value)
        {
            return new QueryBuilderValueOperator<T>("Eq", fieldRef, value);
        }

        public static IQueryBuilderExpression EqLookup(string fieldRef, int value)
        {
            // Same Eq as above but with the extra true argument to the value operator, which the
            // generic Eq never passes.
            return new QueryBuilderValueOperator<int>("Eq", fieldRef, value, true);
        }

        public static IQueryBuilderExpression Eq(string fieldRef, DateTime value, bool includeTimeValue)
        {
            // The DateTime overloads use a separate operator type that takes includeTimeValue.
            return new QueryBuilderDateTimeValueOperator("Eq", fieldRef, value, includeTimeValue);
        }

        public static IQueryBuilderExpression Neq<T>(string fieldRef, T value)
        {
            return new QueryBuilderValueOperator<T>("Neq", fieldRef, value);
        }

        public static IQueryBuilderExpression NeqLookup(string fieldRef, int value)
        {
            return new QueryBuilderValueOperator<int>("Neq", fieldRef, value, true);
        }
        public static IQueryBuilderExpression Neq(string fieldRef, DateTime value, bool includeTimeValue)
        {
            return new QueryBuilderDateTimeValueOperator("Neq", fieldRef, value, includeTimeValue);
        }

        public static IQueryBuilderExpression BeginsWith(string fieldRef, string value)
        {
            if (string.IsNullOrEmpty(value)) return null;
            return new QueryBuilderValueOperator<string>("BeginsWith", fieldRef, value);
        }

        public static IQueryBuilderExpression Contains(string fieldRef, string value)
        {
            if (string.IsNullOrEmpty(value)) return null;
            return new QueryBuilderValueOperator<string>("Contains", fieldRef, value);
        }

        public static IQueryBuilderExpression Geq<T>(string fieldRef, T value)
        {
            return new QueryBuilderValueOperator<T>("Geq", fieldRef, value);
        }

        public static IQueryBuilderExpression Geq(string fieldRef, DateTime value, bool includeTimeValue)
        {
            return new QueryBuilderDateTimeValueOperator("Geq", fieldRef, value, includeTimeValue);
        }

        public static IQueryBuilderExpression Gt<T>(string fieldRef, T value)
        {
            return new QueryBuilderValueOperator<T>("Gt", fieldRef, value);
        }

        public static IQueryBuilderExpression Gt(string fieldRef, DateTime value, bool includeTimeValue)
        {
            return new QueryBuilderDateTimeValueOperator("Gt", fieldRef, value, includeTimeValue);
        }

        public static IQueryBuilderExpression Leq<T>(string fieldRef, T value)
        {
            return new QueryBuilderValueOperator<T>("Leq", fieldRef, value);
        }

        public static IQueryBuilderExpression Leq(string fieldRef, DateTime value, bool includeTimeValue)
        {
            return new QueryBuilderDateTimeValueOperator("Leq", fieldRef, value, includeTimeValue);
        }

        public static IQueryBuilderExpression Lt<T>(string fieldRef, T value)
        {
            return new QueryBuilderValueOperator<T>("Lt", fieldRef, value);
        }

        public static IQueryBuilderExpression Lt(string fieldRef, DateTime value, bool includeTimeValue)
        {
            return new QueryBuilderDateTimeValueOperator("Lt", fieldRef, value, includeTimeValue);
        }

        public static IQueryBuilderExpression IsNotNull(string fieldRef)
        {
            return new QueryBuilderOperator("IsNotNull", fieldRef);
        }

        public static IQueryBuilderExpression IsNotNullLookup(string fieldRef)
        {
            // Built as a lookup Neq against 0, the same form NeqLookup produces, not as the
            // IsNotNull element that IsNotNull uses.
            return new QueryBuilderValueOperator<int>("Neq", fieldRef, 0, true);
        }

        public static IQueryBuilderExpression IsNull(string fieldRef)
        {
            return new QueryBuilderOperator("IsNull", fieldRef);
        }

        public static IQueryBuilderExpression IsNullLookup(string fieldRef)
        {
            return new QueryBuilderValueOperator<int>("Eq", fieldRef, 0, true);
        }

        public static IQueryBuilderExpression IsContentType(SPContentTypeId cTypeId)
        {
            return IsContentType(cTypeId.ToString());
        }

        public static QueryBuilderOrderByOperator By(string fieldRef, bool ascending)
        {
            return new QueryBuilderOrderByOperator(fieldRef, ascending);
        }

        public static IQueryBuilderExpression IsContentType(string cTypeId)
        {
            // The ids of child content types start with their parent's id, so BeginsWith also
            // matches items of derived content types. An empty id yields null and therefore no
            // filter.
            return BeginsWith("ContentTypeId", cTypeId);
        }
        #endregion

        #region helpers
        public static string GetFieldRefCollection(params string[] fields)
        {
            // Example: GetFieldRefCollection("A", "B") gives <FieldRef Name="A" /><FieldRef
            // Name="B" />, and no fields give an empty string.
            return fields.Aggregate(new StringBuilder(), (sb, f) => sb.AppendFormat("<FieldRef Name=\"{0}\" />", f)).ToString();
        }

        private static SPQuery AddOrReplaceFieldRefs(SPQuery query, string parentTag, params string[] fields)
        {
            var tag = string.Format("<{0}>{1}</{0}>", parentTag, GetFieldRefCollection(fields));
            // Greedy, case-insensitive match of the whole existing parentTag element, such as
            // <GroupBy>...</GroupBy>.
            var regex = new Regex(string.Format(@"\<{0}\>.*\</{0}\>", parentTag), RegexOptions.IgnoreCase);
            // A null or unmatched Query gets the tag appended, while a match is replaced. So
            // GroupBy("A") followed by GroupBy("B") leaves only <GroupBy><FieldRef Name="B"
            // /></GroupBy>.
            if (query.Query != null && regex.IsMatch(query.Query))
                query.Query = regex.Replace(query.Query, tag);
            else
                query.Query += tag;

            return query;
        }
        #endregion
    }

}
