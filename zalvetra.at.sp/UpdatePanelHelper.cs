/*
 * Registers the client scripts that SharePoint form controls need, so they can be set up again on
 * UpdatePanel async postbacks. EnsureListFieldIterator walks the iterator's field controls,
 * sending rich text fields down the rich text path and user or lookup picker fields to
 * EnsurePicker. The rich text path registers one shared CreateRichEdit function per page. It then
 * adds a startup conversion call and a submit statement only when IsPostBackInSameUpdatePanel
 * finds the postback source under the control's UpdatePanel, or on a full load if asked. That
 * check matches __EVENTTARGET against the unique ids below the enclosing panel.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Linq;
using System.Threading;
using System.Web.UI;
using AjaxControlToolkit;
using Microsoft.SharePoint.Utilities;
using System.Web.UI.WebControls;

namespace zalvetra.at.sp
{
    public class UpdatePanelHelper
    {
        public static void EnsureListFieldIterator(ListFieldIterator iterator, ScriptManager manager)
        {
            foreach (BaseFieldControl baseField in iterator.RenderContext.FormContext.FieldControlCollection)
            {
                if (baseField is RichTextField)
                {
                    EnsureRichTextField(baseField as RichTextField, manager);
                }
                if (baseField is UserField || baseField is Controls.LookupPickerFieldControl)
                {
                    // Only a picker found inside the field control gets the scripts.
                    var picker = baseField.FindControl<EntityEditorWithPicker>();
                    if (picker != null)
                    {
                        EnsurePicker(picker, manager);
                    }
                }
            }

            if (manager.IsInAsyncPostBack)
            {
                // Runs on document ready after the partial update and hides the attachments row
                // when the attachments table is missing or has no rows.
                ScriptManager.RegisterClientScriptBlock(iterator.Page, typeof(UpdatePanelHelper), "HideAttachmentsOnAsynchPostBack", @"$(document).ready(function(){
                var elm = document.getElementById(""idAttachmentsTable"");
	            if (elm == null || elm.rows.length == 0)
	                document.getElementById(""idAttachmentsRow"").style.display='none';
                });", true);
            }
        }

        public static void EnsurePicker(EntityEditorWithPicker picker, ScriptManager manager)
        {
            // The keys carry the picker's ClientID, so each picker on the page gets its own
            // blocks; false means the block brings its own script tags.
            ScriptManager.RegisterClientScriptBlock(manager.Page, typeof(UpdatePanelHelper), "__Dialog__" + picker.ClientID, @"
  <script language=""javascript"">
" + PickerDialog.PickerActivateScript(picker, SPContext.Current.Web.ServerRelativeUrl, picker.DialogTitle, picker.DialogImage) + @"
</script>", false);

            // On document ready, any value held in the picker's _OriginalEntities element is
            // passed back to EntityEditorCallback for that picker.
            ScriptManager.RegisterClientScriptBlock(manager.Page, typeof(UpdatePanelHelper), "PE_SET_VALUE_" + picker.ClientID, @"
   jQuery(document).ready(function($){
   var value = $('#" + picker.ClientID + @"_OriginalEntities').attr('Value');
   
   if(value != null && value != '') EntityEditorCallback(value, '" + picker.ClientID + @"', true);
   });", true);
        }

        public static void EnsureRichTextField(RichTextField rtf, ScriptManager manager)
        {
            var tb = rtf.FindControl<TextBox>();
            if (tb != null)
            {
                // The mode comes from a multi-line text field and falls back to Compatible
                // otherwise. Because onAsynchPostBackOnly defaults to true, a full page load
                // registers only CreateRichEdit.
                EnsureRichTextField(tb, manager, (rtf.Field != null && rtf.Field is SPFieldMultiLineText) ? (rtf.Field as SPFieldMultiLineText).RichTextMode : SPRichTextMode.Compatible, rtf.Web);
            }
        }

        public static void EnsureRichTextField(TextBox tb, ScriptManager manager, SPRichTextMode mode, SPWeb web, bool onAsynchPostBackOnly = true)
        {
            RegisterCreateRichEdit(manager, mode, web);
            // Either a full postback with onAsynchPostBackOnly false, or an async postback raised
            // from inside the same UpdatePanel; any other async postback leaves the existing
            // editor alone.
            if ((!manager.IsInAsyncPostBack && !onAsynchPostBackOnly) || (manager.IsInAsyncPostBack && IsPostBackInSameUpdatePanel(tb, manager)))
            {
                ScriptManager.RegisterStartupScript(manager.Page, typeof(UpdatePanelHelper), "ConvertToRT" + tb.ClientID, "CreateRichEdit(\"" + SPHttpUtility.EcmaScriptStringLiteralEncode(tb.ClientID) + "\");", true);
                ScriptManager.RegisterOnSubmitStatement(manager.Page, typeof(UpdatePanelHelper), "RichTextOnSubmitClientScript" + tb.UniqueID, "if (browseris.ie5up && browseris.win32) RTE_TransferIFrameContentsToTextArea('" + SPHttpUtility.EcmaScriptStringLiteralEncode(tb.ClientID) + "');");
            }
        }

        public static void EnsureRichTextField(RichTextField rtf, ScriptManager manager, SPRichTextMode mode, SPWeb web, bool onAsynchPostBackOnly = true)
        {
            RegisterCreateRichEdit(manager, mode, web);
            if ((!manager.IsInAsyncPostBack && !onAsynchPostBackOnly) || (manager.IsInAsyncPostBack && IsPostBackInSameUpdatePanel(rtf, manager)))
            {
                // This overload targets the child textarea by appending _ctl00_TextField to the
                // field's ClientID, and $ctl00$TextField to its UniqueID for the submit key.
                ScriptManager.RegisterStartupScript(manager.Page, typeof(UpdatePanelHelper), "ConvertToRT" + rtf.ClientID + "_ctl00_TextField", "CreateRichEdit(\"" + SPHttpUtility.EcmaScriptStringLiteralEncode(rtf.ClientID + "_ctl00_TextField") + "\");", true);
                ScriptManager.RegisterOnSubmitStatement(manager.Page, typeof(UpdatePanelHelper), "RichTextOnSubmitClientScript" + rtf.UniqueID + "$ctl00$TextField", "if (browseris.ie5up && browseris.win32) RTE_TransferIFrameContentsToTextArea('" + SPHttpUtility.EcmaScriptStringLiteralEncode(rtf.ClientID + "_ctl00_TextField") + "');");
            }
        }

        public static void RegisterCreateRichEdit(ScriptManager manager, SPRichTextMode mode, SPWeb web)
        {
            string key = "CreateRichEdit";
            var type = typeof(UpdatePanelHelper);
            // Looks through the blocks already registered so the function is emitted once per
            // page. As a result, the mode, LCID and web URL are fixed by whichever call registers
            // it first.
            if (!manager.GetRegisteredClientScriptBlocks().Any(s => s.Type == type && s.Key == key))
            {
                ScriptManager.RegisterClientScriptBlock(manager, type, key,
                @"
function CreateRichEdit(elementid) {
    if (browseris.ie5up && browseris.win32 && !IsAccessibilityFeatureEnabled()) {
        g_aToolBarButtons = null;
        if($('#' + g_strRTETextEditorPullDownMenuID).length == 0) g_fRTEFirstTimeGenerateCalled = true;
        RTE_ConvertTextAreaToRichEdit(elementid, true, true, """", """ + Thread.CurrentThread.CurrentCulture.LCID + @""", null, null, null, null, null, """ +
                    mode.ToString() + @""", """ + SPHttpUtility.EcmaScriptStringLiteralEncode(web.ServerRelativeUrl) + @""", null, null, null, null);
        RTE_TextAreaWindow_OnLoad(elementid);
        RTE_DocEditor_AdjustHeight(elementid);
        RTE_DocEditor_AdjustWidth(elementid);
    }
}", true);
            }
        }

        public static bool IsPostBackInSameUpdatePanel(Control c, ScriptManager manager)
        {
            // Full postbacks and ordinary page loads always give false.
            if (!c.Page.IsPostBack || !manager.IsInAsyncPostBack) return false;
            string eventID = c.Page.Request["__EVENTTARGET"];
            if (string.IsNullOrEmpty(eventID)) return false;

            var up = c.FindParent<UpdatePanel>();
            // A control outside any UpdatePanel gives false.
            if (up == null) return false;
            return IsControlChildOf(up, eventID);

        }

        public static bool IsControlChildOf(Control parent, string uniqueID)
        {
            bool result = false;
            foreach (Control c in parent.Controls)
            {
                // Depth-first prefix match on UniqueID: a child that is the event source, or a
                // naming container around it, counts. For example, the target ctl00$Main$Save
                // matches a child ctl00$Main.
                if (uniqueID.StartsWith(c.UniqueID))
                {
                    return true;
                }
                if (c.HasControls())
                {
                    result = IsControlChildOf(c, uniqueID);
                    if (result) return result;

                }
            }
            return result;
        }
    }
}
