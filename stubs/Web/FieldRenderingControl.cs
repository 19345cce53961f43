// Plain in-memory stand-in for SharePoint (not SharePoint): the control a field renders with on list forms.
using Microsoft.SharePoint.WebControls;

namespace Microsoft.SharePoint
{
	public partial class SPField
	{
		/// <summary>A new control that renders this field on a list form (field types with their own control override it).</summary>
		public virtual BaseFieldControl FieldRenderingControl
		{
			get
			{
				BaseFieldControl control;
				if (this is SPFieldMultiLineText && ((SPFieldMultiLineText)this).RichText) control = new RichTextField();
				else if (this is SPFieldUser) control = new UserField();
				else control = new FormField();
				control.FieldName = InternalName;
				return control;
			}
		}
	}
}
