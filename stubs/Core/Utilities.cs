// Plain in-memory stand-in for SharePoint (not SharePoint): date, url and html helpers, resource texts, permission attribute.
using System;
using System.Globalization;
using System.Security.Permissions;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace Microsoft.SharePoint.Utilities
{
	public static partial class SPUtility
	{
		/// <summary>"yyyy-MM-ddTHH:mm:ssZ" of the given time as it is (no zone conversion).</summary>
		public static string CreateISO8601DateTimeFromSystemDateTime(DateTime dtValue) { return SPUtilityDates.Iso(dtValue); }

		/// <summary>Reads "yyyy-MM-ddTHH:mm:ss[Z]" back into the same time (no zone conversion).</summary>
		public static DateTime CreateDateTimeFromISO8601DateTimeString(string strDateTime)
		{
			return DateTime.ParseExact(strDateTime.Trim().TrimEnd('Z'), new[] { "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.fff", "yyyy-MM-dd" }, CultureInfo.InvariantCulture, DateTimeStyles.None);
		}
	}

	public static partial class SPUrlUtility
	{
		/// <summary>Joins two url parts with exactly one slash.</summary>
		public static string CombineUrl(string baseUrlPath, string additionalNodes) { return SPUrlUtilityCore.Combine(baseUrlPath, additionalNodes); }

		/// <summary>Index of the first character SharePoint does not allow in a file or folder name, or -1.</summary>
		public static int IndexOfIllegalCharInUrlLeafName(string strLeafName)
		{
			if (strLeafName == null) return -1;
			for (int i = 0; i < strLeafName.Length; i++)
			{
				var c = strLeafName[i];
				if ("\"#%&*:<>?\\/{|}~".IndexOf(c) >= 0 || c < 32) return i;
				if (c == '.' && (i == 0 || i == strLeafName.Length - 1 || strLeafName[i - 1] == '.')) return i;
			}
			return -1;
		}
	}

	public static partial class SPHttpUtility
	{
		public static string HtmlEncode(string value) { return HttpUtility.HtmlEncode(value); }

		/// <summary>Escapes text for use inside a JavaScript string literal.</summary>
		public static string EcmaScriptStringLiteralEncode(string scriptLiteralToEncode)
		{
			if (scriptLiteralToEncode == null) return "";
			var sb = new StringBuilder();
			foreach (var c in scriptLiteralToEncode)
			{
				if (char.IsLetterOrDigit(c) || c == ' ' || c == '.' || c == ',' || c == '-' || c == '_') sb.Append(c);
				else sb.AppendFormat("\\u{0:x4}", (int)c);
			}
			return sb.ToString();
		}

		/// <summary>Plain text of simple HTML (tags dropped, breaks and paragraphs as newlines, entities decoded), cut to maxLength.</summary>
		public static string ConvertSimpleHtmlToText(string htmlText, int maxLength)
		{
			if (string.IsNullOrEmpty(htmlText)) return "";
			var s = Regex.Replace(htmlText, "<br\\s*/?>|</p>|</div>", "\n", RegexOptions.IgnoreCase);
			s = Regex.Replace(s, "<[^>]*>", "");
			s = HttpUtility.HtmlDecode(s).Replace("\u200b", "");
			return maxLength >= 0 && s.Length > maxLength ? s.Substring(0, maxLength) : s;
		}
	}
}

namespace Microsoft.SharePoint.Security
{
	[AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
	public sealed partial class SharePointPermissionAttribute : CodeAccessSecurityAttribute
	{
		public SharePointPermissionAttribute(SecurityAction action) : base(action) { }
		public bool ObjectModel { get; set; }
		public override System.Security.IPermission CreatePermission() { return null; }
	}
}

namespace Microsoft.SharePoint
{
	internal static class SPUtilityDates
	{
		internal static string Iso(DateTime d) { return d.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture); }
	}

	internal static class SPUrlUtilityCore
	{
		internal static string Combine(string a, string b)
		{
			if (string.IsNullOrEmpty(a)) return b ?? "";
			if (string.IsNullOrEmpty(b)) return a;
			return a.TrimEnd('/') + "/" + b.TrimStart('/');
		}
	}

	/// <summary>SharePoint's own UI texts, by resource key.</summary>
	public static partial class SPResource
	{
		static readonly System.Collections.Generic.Dictionary<string, string> texts = new System.Collections.Generic.Dictionary<string, string>
		{
			{ "MissingRequiredField", "You must specify a value for this required field." },
		};
		public static string GetString(string strName, params object[] values)
		{
			string t;
			if (!texts.TryGetValue(strName, out t)) t = strName;
			return values == null || values.Length == 0 ? t : string.Format(CultureInfo.CurrentCulture, t, values);
		}
	}
}
