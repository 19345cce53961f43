using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Zalvetra.at.SharePoint.CustomActions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.UI;

namespace Zalvetra.at.SharePoint.Controls
{
    /// <summary>
    /// Registers and handles Ribbon actions
    /// </summary>
    public abstract class RibbonScriptLoader : UserControl
    {
        /// <summary>
        /// Lets actions hide from specific lists
        /// </summary>
        private Dictionary<string, IEnumerable<string>> _hiddenForLists;
        /// <summary>
        /// contains all known ribbon actions
        /// </summary>
        private List<RibbonAction> _actions;

        /// <summary>
        /// Lets actions hide from specific lists
        /// </summary>
        protected Dictionary<string, IEnumerable<string>> HiddenForLists
        {
            get
            {
                // Created on first access, so subclasses can fill it from their constructor or any
                // later step without allocating it themselves.
                if (_hiddenForLists == null)
                {
                    _hiddenForLists = new Dictionary<string, IEnumerable<string>>();
                }
                return _hiddenForLists;
            }
        }

        /// <summary>
        /// gets all known ribbon actions
        /// </summary>
        private IEnumerable<RibbonAction> Actions
        {
            get
            {
                if (_actions == null)
                {
                    // Discovery runs at most once per control instance; later reads reuse the same
                    // action objects.
                    InitRibbonActions();
                }
                return _actions;
            }
        }

        /// <summary>
        /// gets and configures all RibbonActions in the current assembly
        /// </summary>
        protected virtual void InitRibbonActions()
        {
            _actions = new List<RibbonAction>();
            // Scans only the assembly of the concrete loader type, so actions must live in the
            // same assembly as the subclass. Each one needs a public parameterless constructor or
            // Activator throws.
            foreach (var t in GetType().Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(RibbonAction))))
            {
                var customAction = (RibbonAction)Activator.CreateInstance(t);
                // Actions that declare no commands are dropped, so they never take part in script
                // rendering or postback handling.
                if (customAction.ApplicableCommands.Count() > 0)
                {
                    _actions.Add(customAction);
                }
            }
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            // Postback handling runs during child control creation, before PreRender. A postback
            // without __EVENTTARGET (e.g. a plain submit button) is no ribbon action.
            if (this.Page.IsPostBack && (Request["__EVENTTARGET"] ?? string.Empty).StartsWith("RibbonAction") && Actions.Count() > 0)
            {
                // Every action whose HandlesCommand accepts the argument runs, so several actions
                // can react to one command.
                foreach(var a in Actions.Where(a=> a.HandlesCommand(Request["__EVENTARGUMENT"])))
                {
                    a.RunCallback(Request["__EVENTARGUMENT"], this.Page);
                }
            }
        }


        /// <summary>
        /// Registers Ribbon CustomActions and Javascript enablers and  handlers
        /// </summary>
        /// <param name="e"></param>
        protected override void OnPreRender(EventArgs e)
        {
            // remove ribbon elements that should only appear in certain Lists
            var ribbon = Microsoft.SharePoint.WebControls.SPRibbon.GetCurrent(this.Page);
            // Trimming is skipped outside a list context; keys are ribbon element ids, and the
            // values are list root folder urls matched exactly.
            if (ribbon != null && SPContext.Current.List != null)
            {
                foreach(var k in HiddenForLists.Keys.Where(k=> HiddenForLists[k].Contains(SPContext.Current.List.RootFolder.Url)))
                {
                    ribbon.TrimById(k);
                }
            }

            // if ribbon actions are to be set up...
            if(Actions.Count() > 0)
            {
                foreach (var action in Actions)
                {
                    // Actions get their PreRender hook before any script is rendered, so changes
                    // made there can still affect the generated functions.
                    action.OnPreRender(this.Page);
                }

                // register needed js files
                ScriptLink.RegisterScriptAfterUI(this.Page, "SP.js", false, true);
                // Registered after SP.js because the ribbon page component depends on both SP.js
                // and CUI.js.
                ScriptLink.RegisterScriptAfterUI(this.Page, "CUI.js", false, true);
                ScriptLink.RegisterScriptAfterUI(this.Page, "/_layouts/Zalvetra.at.SharePoint/Ribbon.PageComponent.js", false, true);

                
                // javascript functions
                RenderGetGlobalCommands();
                // These three blocks define the global functions the page component calls; their
                // names must match what Ribbon.PageComponent.js expects.
                RenderCanHandleCommand();
                RenderHandleCommand();
                

                // javascript initialization
                ScriptManager.RegisterClientScriptBlock(this.Page, this.GetType(), "RibbonStartup", 
                    @"
                    function initZalvetraRibbon() {
                        Zalvetra.at.SharePoint.Ribbon.PageComponent.initialize();
                    }
                    ExecuteOrDelayUntilScriptLoaded(initZalvetraRibbon, 'Ribbon.PageComponent.js');
                ", true);

                // Shared selection helpers for action enablers: one checks for exactly one
                // selected item, the other for at least one.
                ScriptManager.RegisterClientScriptBlock(this.Page, this.GetType(), "singleItemSelected",
                    @"
                    function singleItemSelected() { 
                        var items = SP.ListOperation.Selection.getSelectedItems(); 
                        var ci = CountDictionary(items); 
                        return (ci == 1); 
                    }

                    function itemsSelected() { 
                        var items = SP.ListOperation.Selection.getSelectedItems(); 
                        var ci = CountDictionary(items); 
                        return (ci >= 1); 
                    }
                ", true);
            }

            // The base PreRender is called last, so all script blocks are registered first.
            base.OnPreRender(e);
        }

        /// <summary>
        /// Workaround for SP2010
        /// </summary>
        protected virtual void RenderGetGlobalCommands()
        {
            var builder = new StringBuilder();
            builder.AppendLine("function ribbonControllerGetGlobalCommands(){ ");

            builder.Append("return [");

            foreach (var action in Actions)
            {
                builder.Append(action.GetJSGlobalCommands());
            }
            // Drops the trailing separator after the last command. This relies on each action's
            // output ending in a single separator character.
            builder.Remove(builder.Length - 1, 1).AppendLine("];");

            builder.AppendLine("}");

            ScriptManager.RegisterClientScriptBlock(this.Page, this.GetType(), "RibbonScriptLoader.getGlobalCommands", builder.ToString(), true);
        }

        /// <summary>
        /// Workaround for SP2010
        /// </summary>
        protected virtual void RenderCanHandleCommand()
        {
            var builder = new StringBuilder();
            builder.AppendLine("function ribbonControllerCanHandleCommand(commandId){");

            foreach (var action in Actions)
            {
                builder.AppendLine(action.GetJSIsEnabled(this.Page));
            }
            // Each action's snippet may return early for its own commands; a command no action
            // answers falls through as enabled.
            builder.AppendLine("return true;");
            builder.AppendLine("}");

            ScriptManager.RegisterClientScriptBlock(this.Page, this.GetType(), "RibbonController.canHandleCommand", builder.ToString(), true);
        }

        /// <summary>
        /// Workaround for SP2010 
        /// </summary>
        protected virtual void RenderHandleCommand()
        {
            var builder = new StringBuilder();
            builder.AppendLine("function ribbonControllerHandleCommand(commandId){");

            foreach (var action in Actions)
            {
                builder.AppendLine(action.GetJSCallback());
            }

            builder.AppendLine("}");

            ScriptManager.RegisterClientScriptBlock(this.Page, this.GetType(), "RibbonController.handleCommand", builder.ToString(), true);
        }

        /// <summary>
        /// display a information in the SharePoint ribbon inside the given page
        /// </summary>
        /// <param name="page"></param>
        /// <param name="title"></param>
        /// <param name="text"></param>
        /// <param name="color"></param>
        public static void RenderStatusBar(Page page, string title, string text, StatusBar.StatusBarColor color)
        {
            ScriptLink.RegisterScriptAfterUI(page, "SP.js", false, true);

            // Title and text are encoded for the single-quoted JavaScript strings they are placed
            // in, so an apostrophe stays part of the text. The Default color adds no color call,
            // and other colors are sent as the lower-cased enum name, for example Red becomes 'red'.
            var script = string.Format(@"
                ExecuteOrDelayUntilScriptLoaded(addStatusBar, 'SP.js');
                function addStatusBar(){{
                    var sid = SP.UI.Status.addStatus('{0}', '{1}', true);
                    {2}
                }}
            ", SPHttpUtility.EcmaScriptStringLiteralEncode(title), SPHttpUtility.EcmaScriptStringLiteralEncode(text),
                color != StatusBar.StatusBarColor.Default
                    ? string.Format("SP.UI.Status.setStatusPriColor(sid, '{0}');", Enum.GetName(typeof(StatusBar.StatusBarColor), color).ToLower())
                    : "");

            // The key includes the title, so two bars with the same title on one page register
            // only once.
            ScriptManager.RegisterClientScriptBlock(page, typeof(StatusBar), string.Format("StatusBar:{0}", title), script, true);
        }
    }
}
