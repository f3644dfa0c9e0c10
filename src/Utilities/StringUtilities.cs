using System;

namespace BelveNex.Utilities.v10
{
	public static class StringUtilities
	{
		/// <summary>
		/// Returns the member of <typeparamref name="T"/> named by <paramref name="value"/> (name in any case, or number),
		/// or <paramref name="defaultValue"/> where the value is empty or names no member.
		/// </summary>
		public static T StringToEnum<T>(string value, T defaultValue) where T : struct
		{
			T result;
			if (!string.IsNullOrEmpty(value) && Enum.TryParse(value, true, out result) && Enum.IsDefined(typeof(T), result))
				return result;

			return defaultValue;
		}
	}
}
