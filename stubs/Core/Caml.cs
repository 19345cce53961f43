// Plain in-memory stand-in for SharePoint (not SharePoint): evaluates a query's CAML over a list's stored rows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
	/// <summary>Where (And, Or, Eq, Neq, Gt, Geq, Lt, Leq, Contains, BeginsWith, IsNull, IsNotNull), OrderBy, RowLimit, scope and folder.</summary>
	internal static class SPCaml
	{
		internal static IEnumerable<Dictionary<string, object>> Run(SPList list, SPQuery q)
		{
			var folder = q.Folder != null && q.Folder.Exists ? q.Folder.ServerRelativeUrl : list.RootFolder.ServerRelativeUrl;
			var scope = SPViewScope.Default;
			var m = Regex.Match(q.ViewAttributes ?? "", "Scope=\"(\\w+)\"", RegexOptions.IgnoreCase);
			if (m.Success) Enum.TryParse(m.Groups[1].Value, true, out scope);
			IEnumerable<Dictionary<string, object>> rows = list.Rows.Where(r => InScope(r, folder, scope)).ToList();

			var root = XElement.Parse("<Query>" + (q.Query ?? "") + "</Query>");
			if (root.Elements().Count() == 1 && root.Elements().First().Name.LocalName == "Query") root = root.Elements().First();
			var where = root.Element("Where");
			if (where != null && where.Elements().Any())
			{
				var cond = where.Elements().First();
				rows = rows.Where(r => Eval(cond, r, list)).ToList();
			}
			var keys = root.Elements("OrderBy").SelectMany(o => o.Elements("FieldRef")).ToList();
			IOrderedEnumerable<Dictionary<string, object>> sorted = rows.OrderBy(r => 0);
			foreach (var k in keys)
			{
				var name = (string)k.Attribute("Name");
				var f = list.Fields.Find(name);
				var desc = string.Equals((string)k.Attribute("Ascending"), "FALSE", StringComparison.OrdinalIgnoreCase);
				Func<Dictionary<string, object>, object> key = r => SortKey(f, Raw(f, name, r, list));
				sorted = desc ? sorted.ThenByDescending(key, Comparer.Instance) : sorted.ThenBy(key, Comparer.Instance);
			}
			if (keys.Count == 0) sorted = sorted.ThenBy(r => (int)r["ID"]);
			rows = sorted;
			if (q.RowLimit > 0) rows = rows.Take((int)Math.Min(q.RowLimit, int.MaxValue));
			return rows.ToList();
		}

		static bool InScope(Dictionary<string, object> r, string folder, SPViewScope scope)
		{
			var dir = (string)r["FileDirRef"];
			var isFolder = Convert.ToInt32(r["FSObjType"]) == 1;
			var direct = string.Equals(dir, folder, StringComparison.OrdinalIgnoreCase);
			var below = direct || (dir + "/").StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase);
			switch (scope)
			{
				case SPViewScope.Recursive: return below && !isFolder;
				case SPViewScope.RecursiveAll: return below;
				case SPViewScope.FilesOnly: return direct && !isFolder;
				default: return direct;
			}
		}

		static object Raw(SPField f, string name, Dictionary<string, object> r, SPList list)
		{
			var key = f == null ? name : f.InternalName;
			if (key == "ContentType")
			{
				object id;
				if (!r.TryGetValue("ContentTypeId", out id) || id == null) return null;
				var ct = list.ContentTypes.Cast<SPContentType>().FirstOrDefault(c => c.Id == (SPContentTypeId)id);
				return ct == null ? null : ct.Name;
			}
			if (key == "FileRef") return SPListItem.FileRefOf(r);
			if (key == "LinkTitle" || key == "LinkTitleNoMenu") key = "Title";
			if (key == "LinkFilename") key = "FileLeafRef";
			object v;
			return r.TryGetValue(key, out v) ? v : null;
		}

		static bool IsEmpty(object v) { return v == null || (v is string && (string)v == ""); }

		static bool Eval(XElement el, Dictionary<string, object> r, SPList list)
		{
			var op = el.Name.LocalName;
			if (op == "And") return el.Elements().All(c => Eval(c, r, list));
			if (op == "Or") return el.Elements().Any(c => Eval(c, r, list));
			var fieldRef = el.Element("FieldRef");
			var name = (string)fieldRef.Attribute("Name");
			var f = list.Fields.Find(name);
			var raw = Raw(f, name, r, list);
			if (op == "IsNull") return IsEmpty(raw);
			if (op == "IsNotNull") return !IsEmpty(raw);

			var valueEl = el.Element("Value");
			var type = valueEl == null ? "Text" : ((string)valueEl.Attribute("Type") ?? "Text");
			var text = valueEl == null ? "" : (valueEl.Element("Today") != null ? SPUtilityDates.Iso(DateTime.Today) : valueEl.Value);
			var isLookup = f is SPFieldLookup;

			if (string.Equals((string)fieldRef.Attribute("LookupId"), "TRUE", StringComparison.OrdinalIgnoreCase))
			{
				var ids = LookupIds(raw);
				if (ids.Count == 0) ids.Add(0);
				var want = double.Parse(text, CultureInfo.InvariantCulture);
				if (op == "Neq") return ids.All(i => i != want);
				return ids.Any(i => Compare(op, i.CompareTo(want), null, null));
			}

			switch (type)
			{
				case "DateTime":
				{
					if (IsEmpty(raw)) return op == "Neq";
					var left = raw is DateTime ? (DateTime)raw : SPFieldValues.ParseDate(Convert.ToString(raw, CultureInfo.InvariantCulture));
					var right = SPFieldValues.ParseDate(text.Trim());
					if (!string.Equals((string)valueEl.Attribute("IncludeTimeValue"), "TRUE", StringComparison.OrdinalIgnoreCase)) { left = left.Date; right = right.Date; }
					return Compare(op, left.CompareTo(right), null, null);
				}
				case "Integer":
				case "Counter":
				case "Number":
				case "Currency":
				{
					if (IsEmpty(raw)) return op == "Neq";
					var left = isLookup ? LookupIds(raw).FirstOrDefault() : Convert.ToDouble(raw, CultureInfo.InvariantCulture);
					var right = double.Parse(text, CultureInfo.InvariantCulture);
					return Compare(op, left.CompareTo(right), null, null);
				}
				case "Boolean":
				{
					var left = raw is bool ? (bool)raw : (!IsEmpty(raw) && (Convert.ToString(raw) == "1" || string.Equals(Convert.ToString(raw), "true", StringComparison.OrdinalIgnoreCase)));
					var right = text.Trim() == "1" || string.Equals(text.Trim(), "true", StringComparison.OrdinalIgnoreCase);
					return Compare(op, left.CompareTo(right), null, null);
				}
				default:
				{
					var lefts = Texts(f, raw);
					if (lefts.Count == 0) return op == "Neq" && text != "";
					if (op == "Neq") return lefts.All(l => !string.Equals(l, text, StringComparison.OrdinalIgnoreCase));
					return lefts.Any(l => Compare(op, string.Compare(l, text, StringComparison.OrdinalIgnoreCase), l, text));
				}
			}
		}

		static bool Compare(string op, int c, string left, string right)
		{
			switch (op)
			{
				case "Eq": return c == 0;
				case "Neq": return c != 0;
				case "Gt": return c > 0;
				case "Geq": return c >= 0;
				case "Lt": return c < 0;
				case "Leq": return c <= 0;
				case "Contains": return left != null && left.IndexOf(right, StringComparison.OrdinalIgnoreCase) >= 0;
				case "BeginsWith": return left != null && left.StartsWith(right, StringComparison.OrdinalIgnoreCase);
				// SharePoint's CAML also has operators such as In, Includes, NotIncludes,
				// Membership and DateRangesOverlap, which this stub does not handle: a query that
				// uses one throws this SPException once its comparison is reached. A DateTime or
				// number comparison on an empty value, or a LookupId comparison, can return a
				// result first without throwing.
				default: throw new SPException("The CAML operator " + op + " is not supported.");
			}
		}

		static List<double> LookupIds(object raw)
		{
			var s = Convert.ToString(raw, CultureInfo.InvariantCulture);
			if (string.IsNullOrEmpty(s)) return new List<double>();
			return SPFieldValues.SplitPairs(s).Select(p => (double)p.Item1).ToList();
		}

		static List<string> Texts(SPField f, object raw)
		{
			if (IsEmpty(raw)) return new List<string>();
			if (f is SPFieldLookup) return SPFieldValues.SplitPairs(Convert.ToString(raw)).Select(p => p.Item2 ?? "").ToList();
			if (f != null && f.Type == SPFieldType.MultiChoice) return new SPFieldMultiChoiceValue(Convert.ToString(raw)).ToString().Split(new[] { ";#" }, StringSplitOptions.RemoveEmptyEntries).ToList();
			if (raw is bool) return new List<string> { (bool)raw ? "1" : "0" };
			if (raw is DateTime) return new List<string> { SPUtilityDates.Iso((DateTime)raw) };
			return new List<string> { Convert.ToString(raw, CultureInfo.InvariantCulture) };
		}

		static object SortKey(SPField f, object raw)
		{
			if (IsEmpty(raw)) return null;
			if (f is SPFieldLookup) return string.Join(";", Texts(f, raw));
			if (raw is SPContentTypeId) return raw.ToString();
			return raw;
		}

		sealed class Comparer : IComparer<object>
		{
			internal static readonly Comparer Instance = new Comparer();
			public int Compare(object a, object b)
			{
				if (a == null) return b == null ? 0 : -1;
				if (b == null) return 1;
				if (a is string || b is string) return string.Compare(Convert.ToString(a, CultureInfo.InvariantCulture), Convert.ToString(b, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
				if (a is IComparable && a.GetType() == b.GetType()) return ((IComparable)a).CompareTo(b);
				return Convert.ToDouble(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToDouble(b, CultureInfo.InvariantCulture));
			}
		}
	}
}
