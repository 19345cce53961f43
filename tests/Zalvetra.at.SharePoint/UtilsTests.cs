using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Microsoft.SharePoint;
using Xunit;
using Zalvetra.at.SharePoint.Extensions;
using Zalvetra.at.SharePoint.Mail.ICalendar;
using Zalvetra.at.SharePoint.Utils;

namespace Zalvetra.Tests.SharePoint
{
	/// <summary>A project's calendar component: a nested organizer, a date and a text with parameters.</summary>
	public class Meeting : CalendarComponent
	{
		[CalendarKeyWord("ORGANIZER")] public Organizer Organizer { get; set; }
		[CalendarKeyWord("DTSTART")] public DateTime Start { get; set; }
		[CalendarKeyWord("SUMMARY")] public string Summary { get; set; }
	}

	public class UtilsTests
	{
		/// <summary>Job 10: keywords filled, parameters cut out, the nested component parsed, dates (also date-only) read, folded lines joined; a bad date gives MinValue.</summary>
		[Fact]
		public void Calendar_text_fills_keyword_properties()
		{
			var meeting = new Meeting();
			meeting.Init("ORGANIZER;CN=John Doe:MAILTO:john@127.0.0.1\r\nDTSTART;TZID=W. Europe Standard Time:20240131T093000\r\nSUMMARY;LANGUAGE=de:Planung");
			Assert.Equal("John Doe", meeting.Organizer.CN);
			Assert.Equal("john@127.0.0.1", meeting.Organizer.EMail);
			Assert.Equal(new DateTime(2024, 1, 31, 9, 30, 0), meeting.Start);
			Assert.Equal("Planung", meeting.Summary);
			Assert.Equal(new DateTime(2024, 1, 31, 9, 30, 0), Utilities.CreateDTFormat("20240131T093000Z"));
			Assert.Equal(DateTime.MinValue, Utilities.CreateDTFormat("2024"));
			Assert.Equal(DateTime.MinValue, Utilities.CreateDTFormat(""));

			// An all-day date and a long value folded onto a second line.
			meeting = new Meeting();
			meeting.Init("DTSTART;VALUE=DATE:20240131\r\nSUMMARY:Planung der\r\n  Woche");
			Assert.Equal(new DateTime(2024, 1, 31), meeting.Start);
			Assert.Equal("Planung der Woche", meeting.Summary);
		}

		/// <summary>SafeCast: ISO and hex dates, bools, invariant numbers, lookup values; failures give the default.</summary>
		[Fact]
		public void SafeCast_converts_stored_values_and_never_throws()
		{
			var culture = Thread.CurrentThread.CurrentCulture;
			Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
			try
			{
				Assert.Equal(1.5, Conversion.SafeCast<double>("1.5"));
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = culture;
			}
			Assert.Equal(new DateTime(2024, 1, 31, 9, 30, 0), Conversion.SafeCast<DateTime>("2024-01-31T09:30:00Z"));
			Assert.Equal(DateTime.FromFileTimeUtc(0x01DA543B12345678).ToLocalTime(), Conversion.SafeCast<DateTime>("0x01da543b|0x12345678"));
			Assert.True(Conversion.SafeCast<bool>("1"));
			Assert.True(Conversion.SafeCast<bool>("true"));
			Assert.False(Conversion.SafeCast<bool>("2"));
			Assert.Equal(3, Conversion.SafeCast<SPFieldLookupValue>("3;#Sales").LookupId);
			Assert.Equal(new[] { 1, 2 }, Conversion.SafeCast<SPFieldLookupValueCollection>("1;#A;#2;#B").Select(v => v.LookupId));
			Assert.Equal(0, Conversion.SafeCast<int>("abc"));
			Assert.Null(Conversion.SafeCast<SPFieldLookupValue>("not a lookup"));
		}

		/// <summary>The rules other jobs rest on: url leaf names, lookup equality by id, nearest content type.</summary>
		[Fact]
		public void Helpers_clean_names_compare_lookups_and_find_content_types()
		{
			Assert.Equal("Report 2024.docx", Tools.RemoveIllegalUrlCharacters("  Re:port* 2024?.docx "));
			Assert.Contains(new SPFieldLookupValue(2, "other text"), new[] { new SPFieldLookupValue(2, "B") }, new LookupComparer());
			var ids = new[] { new SPContentTypeId("0x01"), new SPContentTypeId("0x0108"), new SPContentTypeId("0x0120") };
			Assert.Equal("0x0108", new SPContentTypeId("0x010800AB").NearestParent(ids).ToString());
			Assert.Throws<KeyNotFoundException>(() => new SPContentTypeId("0x0101").NearestParent(ids.Skip(1)));
			var list = LibSite.NewWeb().NewList("Lookups", SPListTemplateType.Tasks);
			Assert.Equal("Task", list.ContentTypes.GetContentType(new SPContentTypeId("0x0108")).Name);
			Assert.Null(new SPFieldLookupValue(7, "gone").GetListItem(list));
		}
	}
}
