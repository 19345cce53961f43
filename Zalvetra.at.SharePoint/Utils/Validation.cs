using System;

namespace Zalvetra.at.Core.Utils
{
	/// <summary>
	/// Argument checks used by the entities and repositories.
	/// </summary>
	public static class Validation
	{
		/// <summary>
		/// Throws ArgumentNullException when value is null; a struct is never null.
		/// </summary>
		public static void ArgumentNotNull<T>(T value, string paramName)
		{
			if (value == null) throw new ArgumentNullException(paramName);
		}

		/// <summary>
		/// Throws ArgumentNullException when value is null and ArgumentException when it is empty.
		/// </summary>
		public static void ArgumentNotNullOrEmpty(string value, string paramName)
		{
			ArgumentNotNull(value, paramName);
			if (value.Length == 0) throw new ArgumentException("Value must not be empty.", paramName);
		}
	}
}
