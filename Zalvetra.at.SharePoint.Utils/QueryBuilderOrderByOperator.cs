namespace Zalvetra.at.SharePoint.Utils {

	/// <summary>
	/// Represents a field reference in an OrderBy clause
	/// </summary>
	public class QueryBuilderOrderByOperator {

		protected string FieldRef { get; set; }
		protected bool Ascending { get; set; }


		/// <summary>
		/// Without an explicit direction the sort is descending, not ascending.
		/// </summary>
		public QueryBuilderOrderByOperator(string fieldRef)
			: this(fieldRef, false) {
		}

		public QueryBuilderOrderByOperator(string fieldRef, bool ascending) {
			FieldRef = fieldRef;
			Ascending = ascending;
		}

		/// <summary>
		/// Outputs the Query Builder Expression in CAML format
		/// </summary>
		/// <returns>CAML expression</returns>
		public override string ToString() {
			return string.Format("<FieldRef Name=\"{0}\" Ascending=\"{1}\" />", FieldRef, Ascending ? "TRUE" : "FALSE");
		}
	}
}
