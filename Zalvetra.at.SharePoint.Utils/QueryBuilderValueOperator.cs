using System;
using System.Security;

namespace Zalvetra.at.SharePoint.Utils {

	/// <summary>
	/// Represents a comparison expression with a value operand - Eq, Gt, Contains etc.
	/// </summary>
	/// <typeparam name="T"></typeparam>
	public class QueryBuilderValueOperator<T> : QueryBuilderOperator {

		public T Value { get; set; }
		public bool IsLookup { get; set; }

		public QueryBuilderValueOperator(string type, string fieldRef, T value)
			: this(type, fieldRef, value, false) {
		}

		public QueryBuilderValueOperator(string type, string fieldRef, T value, bool isLookup)
			:base(type, fieldRef) {
			// A null value is rejected here so that GetCamlValue can call ToString without a null
			// check; value types never trip it.
			if (value == null) {
				throw new ArgumentNullException("value");
			}
			
			Value = value;
			IsLookup = isLookup;
		}

		/// <summary>
		/// Outputs the Query Builder Expression in CAML format
		/// </summary>
		/// <returns>CAML expression</returns>
		public override string ToString() {
			return string.Format(
				"<{0}><FieldRef Name=\"{1}\"{2}/><Value Type=\"{3}\">{4}</Value></{0}>",
				Type,
				FieldRef,
				IsLookup ? " LookupId=\"TRUE\"" : string.Empty,
				GetCamlDataType(),
				GetCamlValue());
		}

		/// <summary>
		/// Gets the CAML data type identifier based on the known allowed types
		/// </summary>
		/// <returns></returns>
		protected string GetCamlDataType() {
			// Lookup wins over the generic type, so an int lookup is emitted as Type="Lookup" and
			// matched by item id because of LookupId="TRUE".
			if (IsLookup) {
				return "Lookup";
			}

			Type valueType = typeof(T);
			if (valueType == typeof(int)) {
				return "Integer";
			}

			if (valueType == typeof(bool)) {
				return "Boolean";
			}

			if (valueType == typeof(DateTime)) {
				return "DateTime";
			}

			// Any type other than int, bool or DateTime, including long, double and enums, is sent
			// as Text using its ToString form.
			return "Text";
		}

		/// <summary>
		/// Gets the CAML-friendly representation of the value item
		/// </summary>
		/// <returns></returns>
		protected string GetCamlValue() {
			if (Value is DateTime date) {
				return Microsoft.SharePoint.Utilities.SPUtility.CreateISO8601DateTimeFromSystemDateTime(date);
			}
			if (Value is bool boolValue) {
				// CAML expects booleans as 1 or 0 rather than True or False, so true becomes "1".
				return boolValue ? "1" : "0";
			}
			// Escaping turns characters such as < and & into entities so a text value cannot break
			// the surrounding XML.
			return SecurityElement.Escape(Value.ToString());
		}
	}
}
