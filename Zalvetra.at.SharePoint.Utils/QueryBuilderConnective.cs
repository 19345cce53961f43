using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalvetra.at.SharePoint.Utils {

	/// <summary>
	/// Represents a connective expression Or, And - a group of expressions
	/// </summary>
	public class QueryBuilderConnective : IQueryBuilderExpression {

		private string _type;
		private List<IQueryBuilderExpression> _exps;

		public QueryBuilderConnective(string type, params IQueryBuilderExpression[] expressions) {

			if (type != "And" && type != "Or") {
				throw new ArgumentException("Unknown container type '" + type + "'", "type");
			}

			_type = type;
			_exps = new List<IQueryBuilderExpression>(expressions);
		}

		/// <summary>
		/// Adds an expression to the internal expression collection
		/// </summary>
		/// <param name="exp">Expression to be added to this Query Builder Connective</param>
		public void Add(IQueryBuilderExpression exp) {
			_exps.Add(exp);
		}

		/// <summary>
		/// Outputs the Query Builder Expression in CAML format
		/// </summary>
		/// <returns>CAML expression</returns>
		public override string ToString() {

			// Null and empty children are dropped before output, so a null returned by BeginsWith
			// or Contains for an empty string simply vanishes from the group.
			var expsToUse = _exps.Where(exp => exp != null && !exp.IsEmpty()).ToArray();

			if (expsToUse.Length > 1) {

				//produces a binary tree
				string tree = expsToUse.Last().ToString();
				// CAML And/Or take exactly two children, so the list is folded from the right: for
				// A, B, C with And this yields <And>A<And>B C</And></And>.
				for (int i = expsToUse.Length - 2; i >= 0; i--) {
					tree = string.Format(
						"<{0}>{1}{2}</{0}>",
						_type,
						expsToUse[i].ToString(),
						tree);
				}
				return tree;

			} else if (expsToUse.Length == 1) {
				return expsToUse[0].ToString();

			}

			// With no usable children the group renders nothing, and Where then leaves the query
			// untouched because IsEmpty is true.
			return string.Empty;
		}

		/// <summary>
		/// Indicates whether any items have been added to this expression's internal collection
		/// </summary>
		/// <returns></returns>
		public bool IsEmpty() {
			// A group that holds only nulls or empty groups counts as empty, matching what
			// ToString would render.
			return _exps.All(exp => exp == null || exp.IsEmpty());
		}
	}
}
