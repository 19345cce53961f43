/*
 * Checks Permissions.RunWithElevatedPrivileges for list items, webs and entities. The callback is
 * expected to get a separate SPWeb for the same site, plus the item loaded again through it. The
 * item is null when a web is passed or when the document is checked out. For an entity, the
 * callback gets a copy whose changes can be saved.
 */
using Microsoft.SharePoint;
using Xunit;
using Zalvetra.at.SharePoint.Entities;
using Zalvetra.at.SharePoint.Security;

namespace Zalvetra.Tests.SharePoint
{
	[Collection("006 entities")]
	public class PermissionsTests
	{
		/// <summary>Job 6: the callback gets an elevated web and the item or entity loaded again through it; null for a checked-out file.</summary>
		[Fact]
		public void Elevated_code_gets_a_reloaded_item_and_entity()
		{
			var web = LibSite.NewWeb();
			var list = web.NewList("Secure", SPListTemplateType.GenericList);
			var item = list.AddItem("secret");
			SPWeb elevatedWeb = null;
			SPListItem reloaded = null;
			Permissions.RunWithElevatedPrivileges(item, (w, i) => { elevatedWeb = w; reloaded = i; });
			Assert.NotSame(web, elevatedWeb);
			Assert.Equal(web.ID, elevatedWeb.ID);
			Assert.NotSame(item, reloaded);
			Assert.Equal("secret", reloaded.Title);
			// Given only a web, there is no item to reload, so the item argument is null.
			Permissions.RunWithElevatedPrivileges(web, (w, i) => reloaded = i);
			Assert.Null(reloaded);
			var doc = web.NewList("Docs", SPListTemplateType.DocumentLibrary).AddItem("draft");
			Permissions.RunWithElevatedPrivileges(doc, (w, i) => reloaded = i);
			// Before the check-out, the document reloads with the same id.
			Assert.Equal(doc.ID, reloaded.ID);
			doc.File.CheckOut();
			Permissions.RunWithElevatedPrivileges(doc, (w, i) => reloaded = i);
			Assert.Null(reloaded);

			var entity = new Item(item);
			Item copy = null;
			Permissions.RunWithElevatedPrivileges(entity, e => copy = e);
			Assert.NotSame(entity.ListItem, copy.ListItem);
			Assert.Equal("secret", copy.Title);
			// The instance-method form. Update inside the callback stores the change, as reading
			// the item back through the list shows.
			entity.RunWithElevatedPrivileges<Item>(e => { e.Title = "changed"; e.Update(); });
			Assert.Equal("changed", list.GetItemById(item.ID).Title);
		}
	}
}
