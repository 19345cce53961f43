using System;
using System.Globalization;

namespace Zalvetra.at.SharePoint.Entities
{
	public abstract partial class Entity
	{
		/// <summary>
		/// Writes a field value through DoSet (AfterProperties in adding/updating events, the item
		/// otherwise). Returns false and writes nothing when the value equals the current one,
		/// compared in the invariant string form DoSet writes.
		/// </summary>
		protected internal bool Set<T>(string fieldName, T value)
		{
			if (!_loaded)
			{
				LazyLoad();
			}

			if (Convert.ToString(Get<object>(fieldName), CultureInfo.InvariantCulture) == Convert.ToString(value, CultureInfo.InvariantCulture))
				return false;

			DoSet(fieldName, value);
			return true;
		}
	}
}
