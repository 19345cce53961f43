/*
 * Wraps a set of ribbon commands and turns them into JavaScript fragments and server-side postback
 * handling. Subclasses call RegisterCommand, normally from their constructor, and each command is
 * keyed by its Command string. Only commands whose IsApplicable check passes are used, and that
 * filtered list is built once, the first time it is read, and then cached. For commands with a
 * server Callback, the generated script posts back with the command id plus an optional parameter.
 * HandlesCommand and RunCallback then strip the part from the first colon onward to find the
 * command again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.UI;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace Zalvetra.at.SharePoint.CustomActions
{
    public abstract class RibbonAction
    {
        /// <summary>
        /// Keyed by CustomActionConfig.Command, so each command id can be registered only once.
        /// </summary>
        private Dictionary<string, CustomActionConfig> _commands;
        /// <summary>
        /// Stays null until ApplicableCommands is first read, and is never rebuilt after that, so
        /// commands registered later are left out of it.
        /// </summary>
        private List<CustomActionConfig> _applicableCommands;

        protected IEnumerable<CustomActionConfig> Commands
        {
            get { return _commands.Values; }
        }

        protected internal IEnumerable<CustomActionConfig> ApplicableCommands
        {
            get 
            {
                if (_applicableCommands == null)
                {
                    // A command with no IsApplicable delegate counts as applicable.
                    _applicableCommands = new List<CustomActionConfig>(Commands.Where(c => c.IsApplicable == null || c.IsApplicable()));
                }
                return _applicableCommands;
            }
        }

        public RibbonAction()
        {
            _commands = new Dictionary<string, CustomActionConfig>();
        }

        protected void RegisterCommand(CustomActionConfig config)
        {
            // Dictionary.Add throws if the same command id is registered twice.
            _commands.Add(config.Command, config);
        }

        internal bool HandlesCommand(string command)
        {
            // The event argument "Approve:17" is looked up as "Approve".
            return _commands.ContainsKey(GetCommand(command));
        }

        internal void OnPreRender(Page page)
        {
            // Trigger OnPreRender of commands
            foreach (var cc in ApplicableCommands.Where(ac => ac.OnPreRender != null))
            {
                cc.OnPreRender(page);
            }
        }

        internal void RunCallback(string eventArg, Page page)
        {
            var command = GetCommand(eventArg);
            
            // The indexer throws KeyNotFoundException for an unknown command, so HandlesCommand is
            // meant to be checked first.
            var actionConfig = _commands[command];
            if (actionConfig.Callback != null)
            {
                // The callback gets the whole argument, including any text after the colon.
                actionConfig.Callback(eventArg, page);
            }
        }


        internal virtual string GetJSGlobalCommands()
        {
            StringBuilder sb = new StringBuilder();
            foreach (var cc in ApplicableCommands)
            {
                // Each id is followed by a comma, so two commands A and B give "'A','B',".
                sb.AppendFormat("'{0}',", cc.Command);
            }

            return sb.ToString();
        }

        internal virtual string GetJSIsEnabled(Page page)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var cc in ApplicableCommands)
            {
                // A server-side IsEnabled that returns false wins, and EnabledScript is then
                // ignored. If IsEnabled returns true and EnabledScript is empty, no line is
                // emitted for that command.
                if (cc.IsEnabled != null && !cc.IsEnabled(page))
                {
                    sb.AppendFormat("if(commandId === '{0}') {{ return false; }}\n", cc.Command);
                }
                else if (!String.IsNullOrEmpty(cc.EnabledScript))
                {
                    // EnabledScript is inserted as written inside the if block, so it must supply
                    // its own return.
                    sb.AppendFormat("if(commandId === '{0}') {{ {1} }}", cc.Command, cc.EnabledScript);
                }
            }

            return sb.ToString();
        }

        internal virtual string GetJSCallback()
        {
            StringBuilder sb = new StringBuilder();
            foreach (var cc in ApplicableCommands.Where(ac => !String.IsNullOrEmpty(ac.CallbackScript) || ac.Callback != null))
            {
                string postback = "";
                if (cc.Callback != null)
                {
                    // The doubled braces turn into single braces after String.Format.
                    // CallbackParam is a JavaScript function body, and when it is empty the
                    // function returns ''.
                    string getCallbackParams = "function getCallbackParam(){{\n {0}\n }}\n";
                    getCallbackParams = String.Format(getCallbackParams, (String.IsNullOrEmpty(cc.CallbackParam) ? "return '';" : cc.CallbackParam));

                    postback += getCallbackParams;
                    // The postback argument is the command id joined directly to what
                    // getCallbackParam returns. If the command "Approve" gets ":17", GetCommand
                    // later finds "Approve". If it gets "17" instead, the lookup key becomes
                    // "Approve17".
                    postback += String.Format("__doPostBack('RibbonAction','{0}' + getCallbackParam());", cc.Command);
                }

                // CallbackScript runs before the postback. When it is empty, the output only holds
                // a stray semicolon.
                sb.AppendFormat("if(commandId === '{0}') {{ {1}; {2} }}\n", cc.Command, cc.CallbackScript, postback);
            }

            return sb.ToString();
        }

        protected static bool IsApplicableListItem(params string[] listUrls)
        {
            // Requires a list form in display mode for an existing item whose list root folder URL
            // is one of the given URLs.
            return SPContext.Current.FormContext != null &&
                   SPContext.Current.FormContext.FormMode == SPControlMode.Display &&
                   SPContext.Current.List != null && listUrls.Contains(SPContext.Current.List.RootFolder.Url) &&
                   SPContext.Current.ListItem != null;
        }

        protected static bool IsApplicableList(params string[] listUrls)
        {
            // Matches only on the root folder URL of the current list, whatever the form mode.
            return SPContext.Current.List != null && listUrls.Contains(SPContext.Current.List.RootFolder.Url);
        }

        #region Commandhandling

        /// <summary>
        /// Extract Command from eventArguments
        /// </summary>
        /// <param name="eventArgument"></param>
        /// <returns></returns>
        private string GetCommand(string eventArgument)
        {
            // Only the first colon splits the text, so a command id that itself contains a colon
            // can never be matched.
            int sep = eventArgument.IndexOf(':');

            if (sep >= 0)
                return eventArgument.Substring(0, sep); // Split Command off parameter 

            return eventArgument;
        }

        #endregion
    }
}
