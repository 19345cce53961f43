/*
 * Hosts a lookup picker for a custom lookup field and turns its selection into SharePoint lookup
 * values. The picker is only created in Edit and New modes. It is configured from the owning
 * LookupPickerField's settings. In display mode the picker stays null, so Value returns null,
 * setting Value does nothing, and Validate only runs the base check. Validation first checks the
 * picker's own state and then the field's Required flag.
 */
using System.Text;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint;
using System.Collections;

namespace Zalvetra.at.SharePoint.Fields {
  public class LookupPickerFieldControl : BaseFieldControl {

    protected LookupPicker LookupPicker;

    protected override void CreateChildControls() {
      if ((ControlMode == SPControlMode.Edit) || (ControlMode == SPControlMode.New)) {
        LookupPickerField f = (LookupPickerField)Field;
        LookupPicker = new LookupPicker();

        LookupPicker.PickerData = new LookupPickerData(
              f.LookupWebId
            , f.LookupListId
            , f.LookupField
            , f.AdditionalSearchFields
            , f.AdditionalDisplayFields
            , "ID"
            , f.AllowMultipleValues
            , f.AllowShowAll
            , f.ContentTypes
            , f.SearchScope
        );

        Controls.Add(LookupPicker);
      }
    }

    public override void Validate() {
      if (LookupPicker != null) {
        LookupPicker.Validate();
        if (!LookupPicker.IsValid) {
          IsValid = false;
        } else if (Field.Required && (LookupPicker.ResolvedEntities.Count == 0)) {
          IsValid = false;
          ErrorMessage = SPResource.GetString("MissingRequiredField");
        }
      }
      base.Validate();
    }

    protected override void RenderValidationMessage(System.Web.UI.HtmlTextWriter output) {
      // The base message is skipped while the picker is invalid.
      if ((LookupPicker == null) || LookupPicker.IsValid) {
        base.RenderValidationMessage(output);
      }
    }

    public override object Value {
      get {
        EnsureChildControls();
        if (LookupPicker != null) {
          ArrayList entities = LookupPicker.ResolvedEntities;
          // A multi-value picker always returns a collection, even an empty one. A single-value
          // picker returns its first entity, or null when nothing is resolved.
          if (LookupPicker.PickerData.AllowMultiValue) {
            SPFieldLookupValueCollection vals = new SPFieldLookupValueCollection();
            foreach (PickerEntity entity in entities) {
              // int.Parse throws if a key is not numeric.
              vals.Add(
                new SPFieldLookupValue(int.Parse(entity.Key), entity.DisplayText)
              );
            }

            return vals;
          } else {
            if (entities.Count > 0) {
              PickerEntity entity = entities[0] as PickerEntity;
              return new SPFieldLookupValue(int.Parse(entity.Key), entity.DisplayText);
            }
          }
        }
        return null;
      }
      set {
        EnsureChildControls();
        if (LookupPicker != null) {
          // Lookup IDs that GetEntity cannot resolve are dropped without error. A value of any
          // other type leaves the picker empty.
          LookupPicker.Entities.Clear();
          if (value is SPFieldLookupValueCollection) {
            ArrayList entities = new ArrayList();
            SPFieldLookupValueCollection vals = value as SPFieldLookupValueCollection;
            foreach (SPFieldLookupValue val in vals) {
              PickerEntity entity = LookupPicker.GetEntity(val.LookupId);
              if (entity != null) entities.Add(entity);
            }
            LookupPicker.UpdateEntities(entities);
          } else if (value is SPFieldLookupValue) {
            SPFieldLookupValue val = value as SPFieldLookupValue;
            PickerEntity entity = LookupPicker.GetEntity(val.LookupId);
            if (entity != null) LookupPicker.UpdateEntities(new ArrayList() { entity });
          }
        }
      }
    }
  }
}
