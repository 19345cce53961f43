/*
 * Extends SharePoint's list field iterator so page code can find, exclude, hide and disable the
 * controls it renders for single fields, keyed by internal field name. Lookups go through the
 * iterator's Fields collection or through the form context's field control collection. GetControl
 * then walks a field control's child tree to reach a control of the wanted type. SetControlEnabled
 * and HideFields build on those lookups, so the field controls must already be in the form context
 * when they run.
 */
using System.Linq;
using System.Reflection;
using Microsoft.SharePoint.WebControls;
using SPBuiltInFieldId = Microsoft.SharePoint.SPBuiltInFieldId;
using SPField = Microsoft.SharePoint.SPField;
using System.Web.UI;

namespace Zalvetra.at.SharePoint.Controls
{
    public class ListFieldIteratorEx : ListFieldIterator
    {
        /// <summary>
        /// Returns the rendering control of a Field
        /// </summary>
        /// <param name="id">The internal Field Name</param>
        /// <returns></returns>
        public override Control FindControl(string id)
        {
            // Ids that match a field's internal name resolve to that field's rendering control,
            // and any other id falls back to the standard control search.
            var f = Fields.Cast<SPField>().FirstOrDefault(fd => fd.InternalName == id);
            if (f != null)
            {
                return f.FieldRenderingControl;
            }
            else return base.FindControl(id);
        }

        public void AddExcludeField(string fieldName)
        {
            // ExcludeFields holds internal names joined by ";#". Adding "Title" and then "Body"
            // gives "Title;#Body", and adding "Title" again leaves the string unchanged.
            if (string.IsNullOrEmpty(ExcludeFields))
            {
                ExcludeFields = fieldName;
            }
            else if (!ExcludeFields.Split(new string[]{";#"}, System.StringSplitOptions.RemoveEmptyEntries).Contains(fieldName))
            {
                ExcludeFields += ";#" + fieldName;
            }
        }

        public void AddExcludeField(string[] fieldNames)
        {
            for (int i = 0; i < fieldNames.Length; i++)
            {
                AddExcludeField(fieldNames[i]);
            }
        }

        public void AddExcludeField(SPField field)
        {
            AddExcludeField(field.InternalName);
        }

        public BaseFieldControl GetFieldControl(string internalName)
        {
            // Matches on FieldName and returns null when no control on the form renders that
            // field.
            return ItemContext.FormContext.FieldControlCollection.Cast<BaseFieldControl>().FirstOrDefault(fc => fc.FieldName == internalName);
        }

        public TControl GetControl<TControl>(string internalName) where TControl : Control
        {
            var fieldControl = GetFieldControl(internalName);
            return GetControl<TControl>(fieldControl);
        }

        /// <summary>
        /// recursivly searches the tree of controls of one field for the provided type
        /// </summary>
        /// <typeparam name="TControl"></typeparam>
        /// <param name="bfc"></param>
        /// <returns></returns>
        protected TControl GetControl<TControl>(Control bfc) where TControl : Control
        {
            if (bfc == null)
            {
                return default(TControl);
            }
            if (bfc is TControl)
            {
                return (TControl)bfc;
            }

            // first children level
            foreach (Control c in bfc.Controls)
            {
                // A child of exactly TControl is returned at once. Otherwise the search recurses
                // depth-first into that child, where the is-check above catches derived types, and
                // the first match in child order wins.
                if (c.GetType() == typeof(TControl))
                {
                    return (TControl)c;
                }
                var match = GetControl<TControl>(c);
                if (match != null) return match;
            }

            return default(TControl);
        }

        public void SetControlEnabled<TControl>(string internalName, bool value) where TControl : Control
        {
            var control = GetControl<TControl>(internalName);
            // Enabled is set by reflection on the control's runtime type, so TControl itself does
            // not need to declare an Enabled property.
            control
                .GetType()
                .InvokeMember(
                    "Enabled",
                    BindingFlags.SetProperty,
                    null,
                    control,
                    new object[] { value });
        }

        public void HideFields(bool value, params string[] internalNames)
        {
            foreach (var internalName in internalNames)
            {
                var fieldControl = GetFieldControl(internalName);
                // Passing true hides the field control and also its parent and grandparent
                // containers, and passing false shows them all again.
                fieldControl.Visible = value == false;
                if (fieldControl.Parent != null)
                {
                    fieldControl.Parent.Visible = !value;
                    if (fieldControl.Parent.Parent != null)
                    {
                        fieldControl.Parent.Parent.Visible = !value;
                        continue;
                    }
                    continue;
                }
            }
        }
    }
}
