/*
 * Runs a ListRepository through creating, reading, querying and setting roles on a list that has
 * the Contact and Folder content types. Later asserts count the items made earlier, so the steps
 * must keep this order.
 */
using System.Linq;
using Microsoft.SharePoint;
using Xunit;
using Zalvetra.at.SharePoint.Entities;
using Zalvetra.at.SharePoint.Repositories;
using Zalvetra.at.SharePoint.Utils;

namespace Zalvetra.Tests.SharePoint
{
	[Collection("006 entities")]
	public class RepositoryTests
	{
		/// <summary>Job 3: create with the list's content type, get one, get many (all, scope, content type, query), roles.</summary>
		[Fact]
		public void Repository_creates_gets_queries_and_sets_roles()
		{
			var web = LibSite.NewWeb();
			var list = web.NewList("Mixed", SPListTemplateType.GenericList, SPBuiltInContentTypeId.Contact, SPBuiltInContentTypeId.Folder);
			var repo = new ListRepository(list.ID, web);
			var contact = repo.Create<Contact>();
			contact.Title = "Doe";
			contact.Update();
			// IsParentOf rather than equality, because a list's copy of a content type has a
			// longer id derived from the site one.
			Assert.True(Contact.CTypeId.IsParentOf(list.GetItemById(contact.Id).ContentTypeId));
			Assert.Equal("Doe", repo.GetEntity<Contact>(contact.Id).Title);

			// Folder "F" is created at the root. The next item goes inside it as a file object.
			var folder = repo.Create<Folder>(Folder.CTypeId, null, SPFileSystemObjectType.Folder, "F");
			folder.Update();
			var inner = repo.Create<Item>(Item.CTypeId, folder.ListItem, SPFileSystemObjectType.File);
			inner.Title = "Inner";
			inner.Update();

			// Without a scope, the Item and Contact entries are found at any depth but the folder
			// is not: Doe and Inner.
			Assert.Equal(new[] { "Doe", "Inner" }, repo.GetEntities<Item>().Select(i => i.Title).OrderBy(t => t));
			// Default scope stays at the root and includes folders: Doe and F, but not Inner.
			Assert.Equal(new[] { "Doe", "F" }, repo.GetEntities<Item>(SPViewScope.Default).Select(i => i.Title).OrderBy(t => t));
			Assert.Equal(new[] { "Doe" }, repo.GetEntities<Contact>(Contact.CTypeId).Select(i => i.Title));
			Assert.Equal(new[] { "Inner" }, repo.GetEntities<Item>(new SPQuery().Where(QueryBuilder.Eq("Title", "Inner")).Scope(SPViewScope.Recursive)).Select(i => i.Title));

			repo.ClearRoles();
			// ClearRoles leaves no role assignments, so the Reader binding added next is at index
			// 0.
			Assert.Equal(0, list.RoleAssignments.Count);
			repo.AddRole(web.EnsureUser("reader"), SPRoleType.Reader);
			Assert.Equal("Read", list.RoleAssignments[0].RoleDefinitionBindings.Cast<SPRoleDefinition>().Single().Name);
		}
	}
}
