/*
 * Describes one custom action: a command name fixed at construction, plus optional server
 * delegates and client script strings that run the action, decide whether it is enabled or
 * applicable, and do pre-render work.
 */
using System;
using System.Web.UI;

namespace Zalvetra.at.SharePoint.CustomActions
{
    public class CustomActionConfig
    {
        private readonly string _command;
        public string Command { get { return _command; } }
        public Action<string, Page> Callback { get; set; }
        public string CallbackScript { get; set; }
        public Func<Page,bool> IsEnabled { get; set; }
        public string EnabledScript { get; set; }
        public Func<bool> IsApplicable { get; set; }
        public Action<Page> OnPreRender { get; set; }
        public CustomActionConfig(string command)
        {
            _command = command;
        }
        public string CallbackParam { get; set; }
    }
}
