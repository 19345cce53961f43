using System;
using System.Text;
using System.Web.UI;

namespace zalvetra.at.sp.Controls
{
    public class JAlerts
    {
        /// <summary>
        /// Regsiters all required scripts on a page.
        /// </summary>
        /// <param name="page"></param>
        public static void RegisterScripts(Page page)
        {
            System.Web.UI.HtmlControls.HtmlLink lnk = new System.Web.UI.HtmlControls.HtmlLink();
            lnk.Attributes.Add("type", "text/css");
            lnk.Attributes.Add("rel", "stylesheet");
            lnk.Attributes.Add("href", "/_layouts/scripts/jQuery/jquery.alerts.css");
            page.Header.Controls.Add(lnk);

            // The include keys stop a script from being added twice when several popups are
            // registered on one page.
            page.ClientScript.RegisterClientScriptInclude(typeof(JAlerts), "jquery.ui", "/_layouts/scripts/jQuery/jquery-ui-1.7.3.custom.min.js");
            page.ClientScript.RegisterClientScriptInclude(typeof(JAlerts), "jquery.alerts", "/_layouts/scripts/jQuery/jquery.alerts.js");
        }

        /// <summary>
        /// Generates the javascript code to open a popup.
        /// Can be used to assign function to a button's onlick event.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="message"></param>
        /// <param name="title"></param>
        /// <param name="callback"></param>
        /// <param name="okButtonText"></param>
        /// <param name="cancelButtonText"></param>
        /// <returns></returns>
        public static string OpenPopUpScript(PopUpType type, string message, string title = "", string callback = "", string value = "", string okButtonText = "OK", string cancelButtonText = "Cancel")
        {
            // Builds e.g. "jConfirm('msg','title',cb);"; only Prompt passes a default value, and
            // the callback is appended as raw script, not encoded.
            return "$.alerts.okButton = '" + EncodeJsString(okButtonText) + "'; $.alerts.cancelButton = '" + EncodeJsString(cancelButtonText) + "'; j" + type.ToString() + "('" + EncodeJsString(message) + "'," + (type == PopUpType.Prompt ? "'" + EncodeJsString(value) + "'," : "") + "'" + EncodeJsString(title) + "'" + (!String.IsNullOrEmpty(callback) ? "," + callback : "") + ");";
        }

        private static string EncodeJsString(string text)
        {
            if (String.IsNullOrEmpty(text))
                return String.Empty;

            StringBuilder sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                if (c < 0x20 || c == '\'' || c == '"' || c == '\\' || c == '<' || c == '>' || c == '&' || c == '\u2028' || c == '\u2029')
                    sb.AppendFormat("\\u{0:x4}", (int)c);
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }
        
        /// <summary>
        /// Opens a popup on page load.
        /// </summary>
        /// <param name="page"></param>
        /// <param name="type"></param>
        /// <param name="message"></param>
        /// <param name="title"></param>
        /// <param name="callback"></param>
        /// <param name="okButtonText"></param>
        /// <param name="cancelButtonText"></param>
        public static void OpenPopUpOnLoad(Page page, PopUpType type, string message, string title = "", string callback = "", string value = "", string okButtonText = "OK", string cancelButtonText = "Cancel")
        {
            RegisterScripts(page);

            // The block key is built from type and title, so two popups of the same type and title
            // register only once per page.
            page.ClientScript.RegisterClientScriptBlock(typeof(JAlerts), "OpenPopUp_" + type.ToString() + title.Replace(" ", "_"), "$(document).ready(function(){ " + OpenPopUpScript(type, message, title, callback, value, okButtonText, cancelButtonText) + " });", true);
        }


        public enum PopUpType
        {
            Alert,
            Confirm,
            Prompt
        }
    }
}
