using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.SharePoint;
using System;
using System.Text;

namespace Zalvetra.at.SharePoint.Utils {
	/// <summary>
	/// This static utility class allows the user to build SPQuery objects or CAML queries - in compliance with its position between CAML and the SPQuery object model - both ways.
	/// For clarity and ease of use, special methods are provided for date queries, lookup queries and null checking.
	/// </summary>
	public static class QueryBuilder {

		/// <summary>
		/// Defines which fields are included in the SPQuery object
		/// </summary>
		/// <param name="query">Current SPQuery Object to be used to extend</param>
		/// <param name="fields">Fields to be selected with the query</param>
		/// <returns></returns>
		public static SPQuery Select(this SPQuery query, params string[] fields) {
			// ViewFields is replaced rather than appended, so repeated calls keep only the last
			// set of fields.
			query.ViewFields = GetFieldRefCollection(fields);
			return query;
		}

		/// <summary>
		/// Defines which fields are included in the SPQuery object
		/// </summary>
		/// <param name="query">Current SPQuery Object to be used to extend</param>
		/// <param name="fields">Fields to be selected with the query</param>
		/// <returns></returns>
		public static SPQuery ViewFields(this SPQuery query, params string[] fields)
		{
			return Select(query, fields);
		}

		/// <summary>
		/// Extends the Query property of an SPQuery Object with a Query Builder Expression using the CAML format
		/// </summary>
		/// <param name="query">Current SPQuery Object to be used to extend</param>
		/// <param name="expression">Query builder expression</param>
		/// <returns>An SPQuery Object</returns>
		public static SPQuery Where(this SPQuery query, IQueryBuilderExpression expression)
		{
			return Where(query, expression, false);
		}

		/// <summary>
		/// Extends the Query property of an SPQuery Object with a Query Builder Expression using the CAML format
		/// </summary>
		/// <param name="query">Current SPQuery Object to be used to extend</param>
		/// <param name="expression">Query builder expression</param>
		/// <param name="reuseExistingWhere">Indicates if it is okay to reuse an existing 'Where' clause that was specified in 'Query'</param>
		/// <returns>An SPQuery Object</returns>
		public static SPQuery Where(this SPQuery query, IQueryBuilderExpression expression, bool reuseExistingWhere)
		{
			if (expression != null && !expression.IsEmpty()) {
				// The pattern is greedy and without Singleline, so it spans from the first <Where>
				// to the last </Where> on one line only; a multi-line Where is not matched and a
				// second one is appended.
				Regex whereExpression = new Regex(@"\<Where\>.*\</Where\>", RegexOptions.IgnoreCase);
				if (whereExpression.IsMatch(query.Query ?? string.Empty)) {
					var oldWhere = whereExpression.Match(query.Query).ToString();
					var condition = expression.ToString();

					// Without reuse the old Where is discarded entirely and replaced by the new
					// condition.
					if (reuseExistingWhere)
					{//check if Where already exists... -> e.g. FILTER ON FOLDERS
						// The old condition is joined with the new one in a single And, with the
						// old one first.
						condition = string.Format("<And>{0}{1}</And>", oldWhere.Replace("<Where>", "").Replace("</Where>", ""), condition);
					}
					query.Query = whereExpression.Replace(query.Query, string.Format("<Where>{0}</Where>", condition));
				} else {
					// No Where exists yet, so the clause is appended after whatever OrderBy or
					// GroupBy text the query already holds.
					query.Query += string.Format("<Where>{0}</Where>", expression.ToString());
				}
			}
			return query;
		}

		/// <summary>
		/// Adds an "OrderBy" expression to the SPQuery Object
		/// </summary>
		/// <param name="query">Current SPQuery Object to be used to extend</param>
		/// <param name="expressions">"OrderBy" expressions</param>
		/// <returns>An SPQuery Object</returns>
		public static SPQuery OrderBy(this SPQuery query, params QueryBuilderOrderByOperator[] expressions) {
			// Unlike the string overload this one always appends a new OrderBy, so calling it
			// twice produces two OrderBy elements.
			if (expressions != null) {
				string orderByExprs = "";
				foreach (QueryBuilderOrderByOperator expression in expressions) {
					orderByExprs += expression.ToString();
				}
				query.Query += string.Format("<OrderBy>{0}</OrderBy>", orderByExprs);
			}
			return query;
		}

		/// <summary>
		/// Adds an ascending "OrderBy" expression to the SPQuery Object
		/// </summary>
		/// <param name="query">Current SPQuery Object to be used to extend</param>
		/// <param name="fields">Fields to be included in the correspondent "OrderBy" expressions</param>
		/// <returns>An SPQuery Object</returns>
		public static SPQuery OrderBy(this SPQuery query, params string[] fields) {
			// Fields given by name sort with no Ascending attribute, which leaves the server
			// default order; an empty list removes any existing OrderBy.
			return AddOrReplaceFieldRefs(query, "OrderBy", GetFieldRefCollection(fields));
		}

		/// <summary>
		/// Adds a "GroupBy" expression to the SPQuery Object
		/// </summary>
		/// <param name="query">Current SPQuery Object to be used to extend</param>
		/// <param name="fields">Fields to be included in the correspondent "GroupBy" expressions</param>
		/// <returns>An SPQuery Object</returns>
		public static SPQuery GroupBy(this SPQuery query, params string[] fields) {
			return AddOrReplaceFieldRefs(query, "GroupBy", GetFieldRefCollection(fields));
		}

		public static SPQuery Scope(this SPQuery query, SPViewScope scope) {
			// The enum member name is used verbatim, for example Scope="Recursive".
			string scopeValue = string.Format("Scope=\"{0}\"", Enum.GetName(typeof(SPViewScope), scope));
			// Only the quoted Scope value is replaced; attributes written after it are kept.
			Regex scopeRegex = new Regex(@"Scope=""[^""]*""", RegexOptions.IgnoreCase);
			if (scopeRegex.IsMatch(query.ViewAttributes ?? "")) {
				query.ViewAttributes = scopeRegex.Replace(query.ViewAttributes, scopeValue);
			} else {
				// Trim removes the leading space when ViewAttributes was null or empty.
				query.ViewAttributes = string.Format("{0} {1}", query.ViewAttributes, scopeValue).Trim();
			}
			return query;
		}

		/// <summary>
		/// Returns an SPQuery object where a "Where" Clause has been added.
		/// </summary>
		/// <param name="expression">Query Builder expression</param>
		/// <returns>An SPQuery Object</returns>
		public static SPQuery Where(IQueryBuilderExpression expression) {
			return Where(new SPQuery(), expression);
		}

		/// <summary>
		/// Returns an SPQuery object with the same fields and scope specified by the given SPView object,
		/// where a "Where" Clause has been added.
		/// </summary>
		/// <param name="expression">Query Builder expression</param>
		/// <param name="view">View object to take the view fields and scope from</param>
		/// <returns>An SPQuery Object</returns>
		public static SPQuery Where(IQueryBuilderExpression expression, SPView view) {
			// The view supplies fields and scope; its own Where is replaced, not combined, because
			// reuseExistingWhere is false.
			return Where(new SPQuery(view), expression);
		}

		public static QueryBuilderConnective And(params IQueryBuilderExpression[] exps) {
			return new QueryBuilderConnective("And", exps);
		}

		public static QueryBuilderConnective Or(params IQueryBuilderExpression[] exps) {
			return new QueryBuilderConnective("Or", exps);
		}

		#region Value operators

		public static IQueryBuilderExpression Eq<T>(string fieldRef, T value) {
			return new QueryBuilderValueOperator<T>("Eq", fieldRef, value);
		}

		public static IQueryBuilderExpression EqLookup(string fieldRef, int value) {
			return new QueryBuilderValueOperator<int>("Eq", fieldRef, value, true);
		}
		
		/// <summary>
		/// Indicates results that contain the specified object which must be of type System.DateTime value.
		/// </summary>
		/// <param name="fieldRef"></param>
		/// <param name="value">Must be of type System.DateTime value (ISO 8601 DateTime object)</param>
		/// <returns></returns>
		public static IQueryBuilderExpression Eq(string fieldRef, DateTime value, bool includeTimeValue) {
			return new QueryBuilderDateTimeValueOperator("Eq", fieldRef, value, includeTimeValue);
		}

		public static IQueryBuilderExpression Neq<T>(string fieldRef, T value) {
			return new QueryBuilderValueOperator<T>("Neq", fieldRef, value);
		}

		public static IQueryBuilderExpression NeqLookup(string fieldRef, int value) {
			return new QueryBuilderValueOperator<int>("Neq", fieldRef, value, true);
		}

		/// <summary>
		/// Indicates results that not contain the specified object which must be of type System.DateTime value.
		/// </summary>
		/// <param name="fieldRef"></param>
		/// <param name="value">Must be of type System.DateTime value (ISO 8601 DateTime object)</param>
		/// <returns></returns>
		public static IQueryBuilderExpression Neq(string fieldRef, DateTime value, bool includeTimeValue) {
			return new QueryBuilderDateTimeValueOperator("Neq", fieldRef, value, includeTimeValue);
		}

		/// <summary>
		/// Indicates results that contain a string beginning with the specified string value.
		/// </summary>
		/// <param name="fieldRef"></param>
		/// <param name="value">Must be of type string</param>
		/// <returns></returns>
		public static IQueryBuilderExpression BeginsWith(string fieldRef, string value) {
			if (string.IsNullOrEmpty(value)) { 
				return null; 
			}
			return new QueryBuilderValueOperator<string>("BeginsWith", fieldRef, value);
		}
		/// <summary>
		/// Indicates results that contain a string containing the specified string value.
		/// </summary>
		/// <param name="fieldRef">Must be of type string</param>
		/// <param name="value">Must be of type string</param>
		/// <returns></returns>
		public static IQueryBuilderExpression Contains(string fieldRef, string value) {
			if (string.IsNullOrEmpty(value)) { 
				return null; 
			}
			return new QueryBuilderValueOperator<string>("Contains", fieldRef, value);
		}

		public static IQueryBuilderExpression Geq<T>(string fieldRef, T value) {
			return new QueryBuilderValueOperator<T>("Geq", fieldRef, value);
		}

		public static IQueryBuilderExpression Geq(string fieldRef, DateTime value, bool includeTimeValue) {
			return new QueryBuilderDateTimeValueOperator("Geq", fieldRef, value, includeTimeValue);
		}

		public static IQueryBuilderExpression Gt<T>(string fieldRef, T value) {
			return new QueryBuilderValueOperator<T>("Gt", fieldRef, value);
		}

		public static IQueryBuilderExpression Gt(string fieldRef, DateTime value, bool includeTimeValue) {
			return new QueryBuilderDateTimeValueOperator("Gt", fieldRef, value, includeTimeValue);
		}

		public static IQueryBuilderExpression Leq<T>(string fieldRef, T value) {
			return new QueryBuilderValueOperator<T>("Leq", fieldRef, value);
		}

		public static IQueryBuilderExpression Leq(string fieldRef, DateTime value, bool includeTimeValue) {
			return new QueryBuilderDateTimeValueOperator("Leq", fieldRef, value, includeTimeValue);
		}

		public static IQueryBuilderExpression Lt<T>(string fieldRef, T value) {
			return new QueryBuilderValueOperator<T>("Lt", fieldRef, value);
		}

		/// <summary>
		/// Indicates results that has a "DateTime" field value, which is less then the specified ISO 8601 DateTime object.
		/// </summary>
		/// <param name="fieldRef"></param>
		/// <param name="value">Must be of type System.DateTime value (ISO 8601 DateTime object)</param>
		/// <returns></returns>
		/// <remarks>
		/// A field with the default value acts as if it were null, so those rows are not included in results.
		/// </remarks>
		public static IQueryBuilderExpression Lt(string fieldRef, DateTime value, bool includeTimeValue) {
			return new QueryBuilderDateTimeValueOperator("Lt", fieldRef, value, includeTimeValue);
		}

		#endregion

		#region Null operators

		public static IQueryBuilderExpression IsNotNull(string fieldRef) {
			return new QueryBuilderOperator("IsNotNull", fieldRef);
		}

		public static IQueryBuilderExpression IsNotNullLookup(string fieldRef) {
			// An unset lookup is matched as lookup id 0, because IsNotNull is not used for lookups
			// here.
			return new QueryBuilderValueOperator<int>("Neq", fieldRef, 0, true);
		}

		public static IQueryBuilderExpression IsNull(string fieldRef) {
			return new QueryBuilderOperator("IsNull", fieldRef);
		}

		public static IQueryBuilderExpression IsNullLookup(string fieldRef) {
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
				// Content type ids are hierarchical, so a prefix match also finds every child
				// content type; an empty id returns null and is ignored by groups.
				return BeginsWith("ContentTypeId", cTypeId);
		}

		#endregion

		public static string GetFieldRefCollection(params string[] fields) {
			// An empty field list yields an empty string, which AddOrReplaceFieldRefs treats as
			// removing the element.
			return fields.Aggregate(new StringBuilder(),
			                          (sb, f) => sb.AppendFormat("<FieldRef Name=\"{0}\" />", f)).ToString();
		}

		private static SPQuery AddOrReplaceFieldRefs(SPQuery query, string parentTag, string fieldRefs) {
			// An empty fieldRefs turns the replacement into deletion of the existing parent
			// element, or appends nothing when none exists.
			string fieldsList = string.IsNullOrEmpty(fieldRefs) ? "" : string.Format("<{0}>{1}</{0}>", parentTag, fieldRefs);
			Regex fieldsRegexExpression = new Regex(string.Format(@"\<{0}\>.*\</{0}\>", parentTag), RegexOptions.IgnoreCase);
			if (query.Query != null && fieldsRegexExpression.IsMatch(query.Query)) {
				query.Query = fieldsRegexExpression.Replace(query.Query, fieldsList);
			} else {
				query.Query += fieldsList;
			}
			return query;
		}
	}
}
