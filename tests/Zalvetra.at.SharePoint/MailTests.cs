using System;
using System.IO;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;
using Zalvetra.at.SharePoint.Mail;

namespace Zalvetra.Tests.SharePoint
{
	/// <summary>A project mail: HTML text to one recipient.</summary>
	public class NoticeMail : MailMessageBase
	{
		public NoticeMail(SPWeb web, string subject) : base(web)
		{
			Message.To.Add("team@127.0.0.1");
			Message.Subject = subject;
			Message.Body = "<p>Hello <b>team</b></p>";
		}
	}

	public class MailTests
	{
		/// <summary>Where the local SMTP server (aiosmtpd, Maildir handler) stores what it receives; tests/run.sh starts it.</summary>
		const string Mailbox = "/tmp/zalvetra-mail/new";

		static string Received(string subject)
		{
			return Directory.GetFiles(Mailbox).Select(File.ReadAllText).Single(m => m.Contains(subject));
		}

		/// <summary>Job 9: Send() delivers HTML through the farm's outbound server from the web application's sender; Send(list) from the list's alias.</summary>
		[Fact]
		public void Mail_reaches_the_outbound_smtp_server_as_html()
		{
			var web = LibSite.NewWeb();
			var subject = "Notice " + Guid.NewGuid().ToString("N");
			new NoticeMail(web, subject).Send();
			var mail = Received(subject);
			Assert.Contains("From: portal@127.0.0.1", mail);
			Assert.Contains("To: team@127.0.0.1", mail);
			Assert.Contains("Content-Type: text/html", mail);
			Assert.Contains("<p>Hello <b>team</b></p>", mail);

			var list = web.NewList("Inbox", SPListTemplateType.GenericList);
			var fromList = new NoticeMail(web, "List " + subject);
			Assert.Equal("Am 1) Listen-Objekt ist keine EMails-Empfang aktiv", Assert.Throws<SPException>(() => fromList.Send(list)).Message);
			list.EmailAlias = "inbox";
			SPFarm.Local.GetChild<SPIncomingEmailService>().ServerDisplayAddress = "mail.127.0.0.1";
			fromList.Send(list);
			Assert.Contains("From: inbox@mail.127.0.0.1", Received("List " + subject));
		}
	}
}
