/*
 * Base for outgoing mail built around one MailMessage that subclasses fill in and then send
 * through SMTP. The SMTP client and the default mail domain are read lazily from the farm's
 * outbound and incoming email settings, unless they are assigned first. Every send forces an HTML
 * body.
 */
using System.Net.Mail;
using Microsoft.SharePoint;
using Zalvetra.at.SharePoint.Resources;
using SPWeb = Microsoft.SharePoint.SPWeb;

namespace Zalvetra.at.SharePoint.Mail
{
    public abstract class MailMessageBase
    {
        public SPWeb Web;
        public MailMessage Message = new MailMessage();

        public MailMessageBase(SPWeb web)
        {
            Web = web;
        }

        private SmtpClient _client;
        public SmtpClient Client
        {
            get
            {
                if (_client == null)
                {
                    // Built once from the web application's outbound mail server, always on port
                    // 25, and assigning Client beforehand skips this step.
                    _client = new SmtpClient(Web.Site.WebApplication.OutboundMailServiceInstance.Server.Address, 25);
                }
                return _client;
            }
            set{ _client = value;}
        }

        private string _defaultMailDomain;
        public string DefaultMailDomain
        {
            get
            {
                if (_defaultMailDomain == null) _defaultMailDomain = Web.Site.WebApplication.Farm.GetChild<Microsoft.SharePoint.Administration.SPIncomingEmailService>().ServerDisplayAddress;
                return _defaultMailDomain;
            }
            set { _defaultMailDomain = value; }
        }

        public virtual void Send(SPList list)
        {
            if (string.IsNullOrEmpty(list.EmailAlias))
            {
                throw new SPException(Zalvetra_SharePoint.ErrorNoMailOnList);
            }
            else
            {
                // The sender becomes the list's email alias, then "@", then the default domain,
                // and this replaces any From that was already set.
                Message.From = new MailAddress(list.EmailAlias + "@" + DefaultMailDomain);
                Send();
            }
        }

        public virtual void Send()
        {
            // Falls back to the web application's configured sender only when no From was set, so
            // a From set by the caller or by Send(SPList) is kept.
            if (Message.From == null) Message.From = new MailAddress(Web.Site.WebApplication.OutboundMailSenderAddress);
            Message.IsBodyHtml = true;
            Client.Send(Message);
        }
    }
}
