// Example host, a plain stand-in for SharePoint's web front end (not SharePoint, not part of the product).
using System;
using Microsoft.SharePoint.WebControls;

namespace Zalvetra.Example.Pages
{
	/// <summary>The picker dialog page (/_layouts/picker.aspx?PickerDialogType=&lt;type&gt;&amp;CustomProperty=..): hosts the
	/// picker's dialog class and hands it the picker's CustomProperty, as SharePoint's picker page does.</summary>
	public class PickerPage : HostPage
	{
		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			var type = Type.GetType(Request.QueryString["PickerDialogType"], true);
			var dialog = (PickerDialog)Activator.CreateInstance(type);
			dialog.ID = "Dialog";
			dialog.EditorControl.CustomProperty = Request.QueryString["CustomProperty"];
			Title = "Picker";
			Add(dialog);
		}
	}
}
