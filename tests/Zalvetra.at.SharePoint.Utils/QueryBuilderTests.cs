/*
 * Tests the QueryBuilder CAML helpers in two ways. Against a live list, a combined filter plus
 * ordering must return exactly the expected item ids. As strings, the XML produced for groups,
 * lookups, dates and the replacement of query parts is compared literally. The live test builds a
 * lookup target list and an Orders list with typed fields and fills both through a small add
 * helper; the string tests create no list.
 */
using System;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;
using Zalvetra.at.SharePoint.Utils;

namespace Zalvetra.Tests.Utils
{
	public class QueryBuilderTests
	{
		[Fact]
		public void Query_built_by_QueryBuilder_returns_exactly_the_matching_items()
		{
			var app = new SPWebApplication(SPFarm.Local, "http://127.0.0.1:" + new Random().Next(20000, 60000));
			var web = app.Sites.Add("/", "owner", "owner@127.0.0.1").RootWeb;
			var depts = web.Lists[web.Lists.Add("Departments", "", SPListTemplateType.GenericList)];
			var list = web.Lists[web.Lists.Add("Orders", "", SPListTemplateType.GenericList)];
			list.Fields.Add("Amount", SPFieldType.Integer, false);
			list.Fields.Add("Paid", SPFieldType.Boolean, false);
			list.Fields.Add("Due", SPFieldType.DateTime, false);
			list.Fields.AddLookup("Dept", depts.ID, false);
			Func<SPList, object[], SPListItem> add = (l, v) =>
			{
				var i = l.Items.Add();
				// v holds field names and values in turn, so k steps by two and v must have an
				// even length.
				for (int k = 0; k < v.Length; k += 2) i[(string)v[k]] = v[k + 1];
				i.Update();
				return i;
			};
			var sales = add(depts, new object[] { "Title", "Sales" });
			var it = add(depts, new object[] { "Title", "IT" });
			var day = new DateTime(2020, 1, 31, 8, 0, 0);
			var a = add(list, new object[] { "Title", "Alpha", "Amount", 5, "Paid", true, "Due", day, "Dept", sales.ID });
			add(list, new object[] { "Title", "Beta", "Amount", 9, "Paid", false, "Due", day, "Dept", sales.ID });
			var c = add(list, new object[] { "Title", "Gamma", "Amount", 12, "Paid", true, "Due", day.AddHours(3), "Dept", sales.ID });
			add(list, new object[] { "Title", "Delta", "Amount", 20, "Paid", true, "Due", day, "Dept", it.ID });
			add(list, new object[] { "Title", "Epsilon", "Amount", 30, "Paid", true, "Due", day.AddDays(1) });

			// Contains with an empty text drops out of the And. The remaining filter is Paid,
			// Amount at least 5, Dept Sales, and Due on the same day with the time ignored, or Due
			// empty.
			var query = QueryBuilder.Where(QueryBuilder.And(
					QueryBuilder.Eq("Paid", true),
					QueryBuilder.Geq("Amount", 5),
					QueryBuilder.EqLookup("Dept", sales.ID),
					QueryBuilder.Contains("Title", ""),
					QueryBuilder.Or(QueryBuilder.Eq("Due", day, false), QueryBuilder.IsNull("Due"))))
				.OrderBy(QueryBuilder.By("Amount", false));

			// Beta is unpaid, Delta is in IT and Epsilon has no Dept, which leaves Alpha (5) and
			// Gamma (12, due three hours later on the same day). Descending Amount puts Gamma
			// first.
			Assert.Equal(new[] { c.ID, a.ID }, list.GetItems(query).Cast<SPListItem>().Select(i => i.ID).ToArray());
			query = QueryBuilder.Where(QueryBuilder.IsNullLookup("Dept"));
			// Only Epsilon was added without a Dept value.
			Assert.Equal(new[] { "Epsilon" }, list.GetItems(query).Cast<SPListItem>().Select(i => i.Title).ToArray());
		}

		[Fact]
		public void Groups_fold_from_the_right_and_drop_null_and_empty_children()
		{
			// BeginsWith with null and the empty Or drop out, and the remaining A, C, D fold from
			// the right into And(A, And(C, D)). The text value is XML-escaped, and false is
			// written as 0.
			var and = QueryBuilder.And(QueryBuilder.Eq("A", 1), QueryBuilder.BeginsWith("B", null), QueryBuilder.Or(), QueryBuilder.Eq("C", "x&y"), QueryBuilder.Neq("D", false));

			Assert.Equal("<And><Eq><FieldRef Name=\"A\"/><Value Type=\"Integer\">1</Value></Eq>"
				+ "<And><Eq><FieldRef Name=\"C\"/><Value Type=\"Text\">x&amp;y</Value></Eq>"
				+ "<Neq><FieldRef Name=\"D\"/><Value Type=\"Boolean\">0</Value></Neq></And></And>", and.ToString());
			// An Or with a single surviving child yields that child without an Or wrapper.
			Assert.Equal("<Eq><FieldRef Name=\"A\"/><Value Type=\"Boolean\">1</Value></Eq>", QueryBuilder.Or(null, QueryBuilder.Eq("A", true)).ToString());
			Assert.True(QueryBuilder.And(QueryBuilder.Contains("A", ""), QueryBuilder.Or()).IsEmpty());
			// Where with an empty condition leaves the existing query text as it was.
			Assert.Equal("<OrderBy />", new SPQuery { Query = "<OrderBy />" }.Where(QueryBuilder.Or(QueryBuilder.Contains("A", ""))).Query);
		}

		[Fact]
		public void Lookup_and_date_operators_write_lookup_id_and_iso_values()
		{
			Assert.Equal("<Eq><FieldRef Name=\"Dept\" LookupId=\"TRUE\"/><Value Type=\"Lookup\">3</Value></Eq>", QueryBuilder.EqLookup("Dept", 3).ToString());
			// A lookup is treated as not empty when its lookup id differs from 0.
			Assert.Equal("<Neq><FieldRef Name=\"Dept\" LookupId=\"TRUE\"/><Value Type=\"Lookup\">0</Value></Neq>", QueryBuilder.IsNotNullLookup("Dept").ToString());
			// The date is written with the same clock time and a trailing Z, and true adds
			// IncludeTimeValue.
			Assert.Equal("<Lt><FieldRef Name=\"Due\"/><Value Type=\"DateTime\" IncludeTimeValue=\"TRUE\">2020-01-31T08:05:00Z</Value></Lt>",
				QueryBuilder.Lt("Due", new DateTime(2020, 1, 31, 8, 5, 0), true).ToString());
			Assert.Equal("<BeginsWith><FieldRef Name=\"ContentTypeId\"/><Value Type=\"Text\">0x0108</Value></BeginsWith>",
				QueryBuilder.IsContentType(new SPContentTypeId("0x0108")).ToString());
		}

		[Fact]
		public void Where_replaces_or_merges_an_existing_where_and_OrderBy_and_Scope_replace_their_part()
		{
			var q = new SPQuery { Query = "<Where><Eq><FieldRef Name=\"A\"/><Value Type=\"Integer\">1</Value></Eq></Where>" };
			var b = QueryBuilder.Eq("B", 2);

			// With true, the existing Where condition comes first and the new one is joined to it
			// by And.
			Assert.Equal("<Where><And><Eq><FieldRef Name=\"A\"/><Value Type=\"Integer\">1</Value></Eq>" + b + "</And></Where>", new SPQuery(q).Where(b, true).Query);
			Assert.Equal("<Where>" + b + "</Where>", new SPQuery(q).Where(b).Query);

			q = new SPQuery().OrderBy("A").GroupBy("G").OrderBy("B", "C");
			// The second OrderBy replaces the first one, and GroupBy stays after it.
			Assert.Equal("<OrderBy><FieldRef Name=\"B\" /><FieldRef Name=\"C\" /></OrderBy><GroupBy><FieldRef Name=\"G\" /></GroupBy>", q.Query);
			Assert.Equal("<OrderBy><FieldRef Name=\"A\" Ascending=\"TRUE\" /></OrderBy>", new SPQuery().OrderBy(QueryBuilder.By("A", true)).Query);
			// A second Scope call replaces the attribute rather than adding another one.
			Assert.Equal("Scope=\"RecursiveAll\"", new SPQuery().Scope(SPViewScope.Recursive).Scope(SPViewScope.RecursiveAll).ViewAttributes);
		}
	}
}
