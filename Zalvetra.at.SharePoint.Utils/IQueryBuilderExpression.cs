namespace Zalvetra.at.SharePoint.Utils {
	/// <summary>
	/// Implementations must override ToString to produce CAML; declaring it here only documents
	/// that contract, since every object already has ToString.
	/// </summary>
	public interface IQueryBuilderExpression {

		/// <summary>
		/// Outputs the Query Builder Expression in CAML format
		/// </summary>
		/// <returns>CAML expression</returns>	
		string ToString();

		/// <summary>
		/// Indicates whether any items have been added to this expression's internal collection
		/// </summary>
		bool IsEmpty();
	}
}
