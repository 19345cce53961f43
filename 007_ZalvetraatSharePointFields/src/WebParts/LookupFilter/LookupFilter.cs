using System;
using System.Web.UI.WebControls.WebParts;

namespace Zalvetra.at.SharePoint.Fields.WebParts.LookupFilter
{
    /// <summary>
    /// Lookup filter web part: holds the lookup settings (web, list, columns, content types,
    /// scope) that its editor part, LookupFilterEditorPart, reads and writes.
    /// </summary>
    public class LookupFilter : WebPart, IWebEditable
    {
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
