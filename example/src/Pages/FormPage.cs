// Example host, a plain stand-in for SharePoint's web front end (not SharePoint, not part of the product).
using System;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace Zalvetra.Example.Pages
{
	/// <summary>
	/// New / edit / display form of a list (NewForm.aspx, EditForm.aspx, DispForm.aspx): the project's form view where the
	/// project ships one for the list's content type, else SharePoint's plain list form (a ListFieldIterator between save
	/// buttons). A new form works on a new, unsaved item of the list.
	/// </summary>
	public class FormPage : HostPage
	{
		Label error;

		/// <summary>The display form's "Delete Item": sends the item to the recycle bin (its receivers run) and returns to the list.</summary>
		void DeleteItem(object sender, EventArgs e)
		{
			try
			{
				Ctx.ListItem.Recycle();
				Response.Redirect(Request.QueryString["Source"] ?? Ctx.List.DefaultViewUrl, false);
			}
			catch (SPException ex)
			{
				error.Text = H(ex.Message);
			}
		}

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			var ctx = Ctx;
			var list = ctx.List;
			var mode = ctx.FormContext.FormMode;
			if (mode == SPControlMode.New)
			{
				var item = list.Items.Add();
				var ctId = Request.QueryString["ContentTypeId"];
				if (!string.IsNullOrEmpty(ctId)) item["ContentTypeId"] = new SPContentTypeId(ctId);
				ctx.ListItem = item;
			}
			Title = list.Title + " - " + (mode == SPControlMode.New ? "New Item" : mode == SPControlMode.Edit ? "Edit Item" : "View Item");
			Html("<h1>" + H(list.Title) + ": " + H(mode == SPControlMode.New ? "New Item" : mode == SPControlMode.Edit ? "Edit Item" : ctx.ListItem.Title) + "</h1>");
			if (mode == SPControlMode.Display)
			{
				Html("<p>" + A(list.DefaultEditFormUrl + "?ID=" + ctx.ItemId + "&Source=" + Uri.EscapeDataString(Request.RawUrl), "Edit Item") + " | ");
				var delete = Add(new LinkButton { ID = "DeleteItem", Text = "Delete Item", OnClientClick = "return confirm('Send this item to the recycle bin?');" });
				delete.Click += DeleteItem;
				Html(" | " + A(list.DefaultViewUrl, "Close") + "</p>");
				error = Add(new Label { CssClass = "error" });
			}

			var view = FormViews.Find(list, ctx.ListItem, mode);
			if (view != null)
			{
				Add(LoadControl(view));
				return;
			}
			Add(new ListFieldIterator { ID = "ListFieldIterator", ControlMode = mode });
			if (mode != SPControlMode.Display)
			{
				Add(new SaveButton { ID = "SaveButton" });
				Html(" " + A(Request.QueryString["Source"] ?? list.DefaultViewUrl, "Cancel"));
			}
		}
	}
}
