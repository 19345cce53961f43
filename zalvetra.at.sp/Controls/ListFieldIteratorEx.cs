using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace zalvetra.at.sp.Controls
{
    /// <summary>
    /// Extended ListFieldIterator with more useful functions
    /// </summary>
    public class ListFieldIteratorEx : ListFieldIterator
    {
        /// <summary>
        /// Resolves an internal field name to its rendering control before the normal ID lookup, so
        /// callers can find field controls by field name.
        /// </summary>
        public override Control FindControl(string id)
        {
            // The rendered field control is returned (FieldRenderingControl would build a new,
            // detached one); ids that are no field name go to the normal lookup.
            return GetFieldControl(id) ?? base.FindControl(id);
        }

        /// <summary>
        /// Adds fields to be excluded (moved to child controls collection but not visible)
        /// </summary>
        /// <param name="fieldName">Internal name of the field</param>
        public void AddExcludeField(string fieldName)
        {
            // ExcludeFields is a ";#"-separated list; duplicates are skipped, so repeated calls
            // are harmless.
            if (string.IsNullOrEmpty(ExcludeFields))
            {
                this.ExcludeFields = fieldName;
                return;
            }
            if (!this.ExcludeFields.Split(new string[] { ";#" }, StringSplitOptions.RemoveEmptyEntries).Contains(fieldName))
                this.ExcludeFields += ";#" + fieldName;

        }
        /// <summary>
        /// Adds fields to be excluded (moved to child controls collection but not visible)
        /// </summary>
        /// <param name="fieldNames">Internal names of the fields</param>
        public void AddExcludeField(string[] fieldNames)
        {
            for (int i = 0; i < fieldNames.Length; i++)
            {
                AddExcludeField(fieldNames[i]);
            }
        }

        /// <summary>
        /// Adds fields to be excluded (moved to child controls collection but not visible)
        /// </summary>
        /// <param name="field">field to be excluded</param>
        public void AddExcludeField(SPField field)
        {
            AddExcludeField(field.InternalName);
        }

        /// <summary>
        /// Gets the field control for specified field
        /// </summary>
        /// <param name="internalName">Internal name of the field</param>
        public BaseFieldControl GetFieldControl(string internalName)
        {
            // Returns null when no field control has that internal name.
            return ItemContext.FormContext.FieldControlCollection.Cast<BaseFieldControl>().FirstOrDefault(fc => fc.FieldName == internalName);
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();
        }

        /// <summary>
        /// Gets the specific control (like textbox) for specified field
        /// </summary>
        public TControl GetControl<TControl>(string internalName) where TControl : Control
        {            
            var bfc = GetFieldControl(internalName);
            return GetControl<TControl>(bfc);

        }
        /// <summary>
        /// Gets the specific control (i.e. textbox) for specified control
        /// </summary>
        protected TControl GetControl<TControl>(Control bfc) where TControl : Control
        {
            if (bfc == null) return null;
            // The starting control is matched with "is", so derived types count there; children
            // are matched only by exact type.
            if (bfc is TControl) return (TControl)bfc;
            foreach (Control ctrl in bfc.Controls)
            {
                if (ctrl.GetType() == typeof(TControl))
                    return (TControl)ctrl;
                var result = GetControl<TControl>(ctrl);
                if (result != null) return result;
            }
            return null;
        }


        public void SetControlEnabled<TControl>(string internalName, bool value) where TControl : Control
        {
            var c = GetControl<TControl>(internalName);
            // Sets Enabled by reflection because Control has no Enabled member; TControl must
            // expose a public settable Enabled property. Without such a control nothing is set.
            if (c != null)
                c.GetType().InvokeMember("Enabled", System.Reflection.BindingFlags.SetProperty, null, c, new object[] { value });
        }

        public void HideFields(bool value, params string[] internalNames)
        {
            foreach (var fieldName in internalNames)
            {
                var fieldControl = this.GetFieldControl(fieldName);
                // A name with no field control on the form is skipped.
                if (fieldControl == null) continue;
                // Also hides the parent and grandparent so the field's whole form row disappears,
                // not just the input.
                fieldControl.Visible = !value;
                if (fieldControl.Parent != null)
                {
                    fieldControl.Parent.Visible = !value;
                    if (fieldControl.Parent.Parent != null)
                        fieldControl.Parent.Parent.Visible = !value;
                }
            }
        }

    }
}
