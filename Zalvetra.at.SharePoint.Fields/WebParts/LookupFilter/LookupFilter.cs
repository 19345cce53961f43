using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

namespace Zalvetra.at.SharePoint.Fields.WebParts.LookupFilter
{
    /// <summary>
    /// Lookup filter web part: the user picks a value of the lookup list with a LookupPicker and the
    /// part provides it to the web parts connected to it (e.g. a list view). Its lookup settings (web,
    /// list, columns, content types, scope) are read and written by its editor part,
    /// LookupFilterEditorPart.
    /// </summary>
    public class LookupFilter : System.Web.UI.WebControls.WebParts.WebPart, IWebEditable, ITransformableFilterValues
    {
        protected LookupPicker LookupPicker;

        public LookupFilter()
        {
            Title = Resources.Zalvetra_at_SharePoint_LookupPicker.LookupFilterTitle;
            Description = Resources.Zalvetra_at_SharePoint_LookupPicker.LookupFilterDescription;
        }

        [Personalizable(PersonalizationScope.Shared), WebBrowsable(false)]
        public Guid WebID { get; set; }

        [Personalizable(PersonalizationScope.Shared), WebBrowsable(false)]
        public Guid ListID { get; set; }

        [Personalizable(PersonalizationScope.Shared), WebBrowsable(false)]
        public string LookupField { get; set; }

        [Personalizable(PersonalizationScope.Shared), WebBrowsable(false)]
        public string[] AdditionalDisplayFields { get; set; }

        [Personalizable(PersonalizationScope.Shared), WebBrowsable(false)]
        public string[] AdditionalSearchFields { get; set; }

        [Personalizable(PersonalizationScope.Shared), WebBrowsable(false)]
        public bool AllowShowAll { get; set; }

        [Personalizable(PersonalizationScope.Shared), WebBrowsable(false)]
        public string[] ContentTypes { get; set; }

        [Personalizable(PersonalizationScope.Shared), WebBrowsable(false)]
        public string SearchScope { get; set; }

        /// <summary>
        /// The picker, built from the settings as the field control builds it, and a button that posts the
        /// chosen value. A part whose list is not set yet shows nothing.
        /// </summary>
        protected override void CreateChildControls()
        {
            if (ListID == Guid.Empty) return;
            LookupPicker = new LookupPicker { ID = "LookupPicker" };
            LookupPicker.PickerData = new LookupPickerData(WebID, ListID, LookupField, AdditionalSearchFields ?? new string[0],
                AdditionalDisplayFields ?? new string[0], "ID", false, AllowShowAll, ContentTypes ?? new string[0], SearchScope);
            Controls.Add(LookupPicker);
            Controls.Add(new Button { ID = "Filter", Text = Resources.Zalvetra_at_SharePoint_LookupPicker.Filters });
        }

        [ConnectionProvider("Filter", "ITransformableFilterValues")]
        public ITransformableFilterValues GetFilterValues()
        {
            return this;
        }

        /// <summary>
        /// The resolved value's display text; null (no filter) while nothing is resolved.
        /// </summary>
        public ReadOnlyCollection<string> ParameterValues
        {
            get
            {
                EnsureChildControls();
                if (LookupPicker == null || LookupPicker.ResolvedEntities.Count == 0) return null;
                return new ReadOnlyCollection<string>(LookupPicker.ResolvedEntities.Cast<PickerEntity>().Select(e => e.DisplayText).ToList());
            }
        }

        public string ParameterName { get { return LookupField; } }
        public bool AllowAllValue { get { return true; } }
        public bool AllowEmptyValue { get { return false; } }
        public bool AllowMultipleValues { get { return false; } }

        /// <summary>
        /// The tool pane edits this part through LookupFilterEditorPart.
        /// </summary>
        public EditorPartCollection CreateEditorParts()
        {
            return new EditorPartCollection(new EditorPart[] { new LookupFilterEditorPart { ID = ID + "_LookupFilterEditorPart" } });
        }

        object IWebEditable.WebBrowsableObject
        {
            get { return this; }
        }
    }
}
