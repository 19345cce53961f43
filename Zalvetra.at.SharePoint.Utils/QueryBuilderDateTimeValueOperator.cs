namespace Zalvetra.at.SharePoint.Utils {
	/// <summary>
	/// Represents a comparison expression with a DateTime value operand - Eq, Neq etc.
	/// </summary>
	public class QueryBuilderDateTimeValueOperator : QueryBuilderValueOperator<System.DateTime> {

		public bool IncludeTimeValue;

		public QueryBuilderDateTimeValueOperator(string type, string fieldRef, System.DateTime value)
			: this(type, fieldRef, value, false) {
		}

		public QueryBuilderDateTimeValueOperator(string type, string fieldRef, System.DateTime value, bool includeTimeValue)
			: base(type, fieldRef, value, false) {
				IncludeTimeValue = includeTimeValue;
		}

		/// <summary>
		/// Outputs the Query Builder Expression in CAML format
		/// </summary>
		/// <returns>CAML time value expression</returns>
		public override string ToString() {
			// Unlike the base class this output never adds LookupId, and IncludeTimeValue sits on
			// the Value element so the time part is compared as well as the date.
			return string.Format(
				"<{0}><FieldRef Name=\"{1}\"/><Value Type=\"{2}\"{3}>{4}</Value></{0}>",
				Type,
				FieldRef,
				GetCamlDataType(),
				IncludeTimeValue ? " IncludeTimeValue=\"TRUE\"" : string.Empty,
				GetCamlValue());
			}
		}
}
