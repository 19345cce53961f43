using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;
using Zalvetra.at.SharePoint.Entities;
using Zalvetra.at.SharePoint.Repositories;

namespace Zalvetra.Tests.SharePoint
{
	/// <summary>Sites and lists on the stand-in for the 006 library tests.</summary>
	internal static class LibSite
	{
		/// <summary>The root web of a new site collection on its own web application (outbound mail: 127.0.0.1).</summary>
		internal static SPWeb NewWeb()
		{
			var app = new SPWebApplication(SPFarm.Local, "http://127.0.0.1:" + new Random().Next(20000, 60000));
			app.OutboundMailServiceInstance = new SPOutboundMailServiceInstance(new SPServer("127.0.0.1"));
			app.OutboundMailSenderAddress = "portal@127.0.0.1";
			return app.Sites.Add("/", "owner", "owner@127.0.0.1").RootWeb;
		}

		/// <summary>A list of the template, with the content types given added.</summary>
		internal static SPList NewList(this SPWeb web, string title, SPListTemplateType type, params SPContentTypeId[] contentTypes)
		{
			var list = web.Lists[web.Lists.Add(title, "", type)];
			foreach (var id in contentTypes) list.ContentTypes.Add(web.AvailableContentTypes[id]);
			return list;
		}

		/// <summary>A saved item of the list's content type with this name (the first one when null).</summary>
		internal static SPListItem AddItem(this SPList list, string title, string contentType = null)
		{
			var item = list.Items.Add();
			item["Title"] = title;
			if (contentType != null) item["ContentTypeId"] = list.ContentTypes[contentType].Id;
			item.Update();
			return item;
		}
	}

	/// <summary>A task with a lookup and a multi lookup to contacts, as a project's entity declares them.</summary>
	public class LinkedTask : Task
	{
		public LinkedTask(int id, string title, SPList list) : base(id, title, list) { }
		public LinkedTask(SPListItem listItem) : base(listItem) { }
		public Contact Contact { get { return GetLookup<Contact>("Contact"); } set { SetLookup("Contact", value); } }
		public IEnumerable<Contact> Related { get { return GetLookupItems<Contact>("Related"); } set { SetMultiLookups("Related", value); } }
	}

	public class LinkedContact : Contact
	{
		public LinkedContact(int id, string title, SPList list) : base(id, title, list) { }
		public LinkedContact(SPListItem listItem) : base(listItem) { }
		public IEnumerable<LinkedTask> Tasks { get { return GetInverseLookups<LinkedTask>("Lists/Tasks", "Contact"); } }
	}

	/// <summary>A project content type under Task (mapped in this assembly; Task itself comes from 006).</summary>
	[ContentType("0x010800E1")]
	public class ReviewTask : Task
	{
		public ReviewTask(SPListItem listItem) : base(listItem) { }
	}

	/// <summary>Counts the list's ItemUpdated events.</summary>
	public class UpdateCounter : SPItemEventReceiver
	{
		public static int Count;
		public override void ItemUpdated(SPItemEventProperties properties) { Count++; }
	}

	[Collection("006 entities")]
	public class EntityTests
	{
		/// <summary>Job 2: typed fields, a lookup, a multi lookup, the inverse lookup and users through a Task entity.</summary>
		[Fact]
		public void Task_entity_writes_and_reads_fields_and_follows_lookups()
		{
			var web = LibSite.NewWeb();
			var contacts = web.NewList("Contacts", SPListTemplateType.Contacts);
			var tasks = web.NewList("Tasks", SPListTemplateType.Tasks);
			tasks.Fields.AddLookup("Contact", contacts.ID, false);
			((SPFieldLookup)tasks.Fields.GetFieldByInternalName(tasks.Fields.AddLookup("Related", contacts.ID, false))).AllowMultipleValues = true;
			var people = new ListRepository(contacts);
			var doe = people.Create<Contact>();
			doe.Title = "Doe";
			doe.Email = "doe@127.0.0.1";
			doe.Update();
			var roe = people.Create<Contact>();
			roe.Title = "Roe";
			roe.Update();

			var repo = new ListRepository("Lists/Tasks", web);
			var task = repo.Create<LinkedTask>(Task.CTypeId);
			task.Title = "Write";
			task.StartDate = new DateTime(2024, 1, 31, 9, 30, 0);
			task.PercentComplete = 0.5;
			task.Contact = doe;
			task.Related = new[] { doe, roe };
			Assert.Equal(new DateTime(2024, 1, 31, 9, 30, 0), task.StartDate);
			task.Update();

			var read = repo.GetEntity<LinkedTask>(task.Id);
			Assert.Equal("Write", read.Title);
			Assert.Equal(new DateTime(2024, 1, 31, 9, 30, 0), read.StartDate);
			Assert.Equal(0.5, read.PercentComplete);
			Assert.Equal("doe@127.0.0.1", read.Contact.Email);
			Assert.Equal(new[] { "Doe", "Roe" }, read.Related.Select(c => c.Title));
			Assert.Equal("owner", read.Author.LoginName);
			Assert.Equal(new[] { "Write" }, new LinkedContact(doe.ListItem).Tasks.Select(t => t.Title));
		}

		/// <summary>The class is picked by the nearest mapped content type: a project type, else 006's (Folder, DocumentSet, Task).</summary>
		[Fact]
		public void Mapper_picks_the_nearest_content_type_and_children_map_to_006_entities()
		{
			var web = LibSite.NewWeb();
			var review = new SPContentType(new SPContentTypeId("0x010800E1"), web.ContentTypes, "Review");
			web.ContentTypes.Add(review);
			var list = web.NewList("Work", SPListTemplateType.Tasks, SPBuiltInContentTypeId.Folder, SPBuiltInContentTypeId.DocumentSet, review.Id);
			var repo = new ListRepository(list);
			var folder = repo.Create<Folder>(Folder.CTypeId, null, SPFileSystemObjectType.Folder, "Sub:2024");
			folder.Update();
			var set = repo.Create<DocumentSet>(DocumentSet.CTypeId, null, SPFileSystemObjectType.Folder, "Set");
			set.Update();
			repo.Create<Task>(Task.CTypeId, folder.ListItem, SPFileSystemObjectType.File).Update();
			var rev = repo.Create<Task>(review.Id, folder.ListItem, SPFileSystemObjectType.File);
			rev.Update();

			Assert.Equal("Sub2024", folder.FileLeafRef);
			Assert.IsType<DocumentSet>(ListItemMapper.GetEntity(set.ListItem, typeof(Entity).Assembly));
			Assert.Equal(new[] { typeof(Task), typeof(Task) }, folder.GetChildren().Select(c => c.GetType()));
			Assert.IsType<ReviewTask>(ListItemMapper.GetEntity(rev.ListItem, typeof(ReviewTask).Assembly));
			Assert.IsType<Folder>(ListItemMapper.GetEntity(folder.ListItem, typeof(ReviewTask).Assembly));
		}

		/// <summary>Saves, deletes and recycles fire no events unless asked, and firing is on again afterwards.</summary>
		[Fact]
		public void Saves_fire_events_only_when_asked()
		{
			var web = LibSite.NewWeb();
			var list = web.NewList("Counted", SPListTemplateType.GenericList);
			list.EventReceivers.Add(SPEventReceiverType.ItemUpdated, typeof(UpdateCounter).Assembly.FullName, typeof(UpdateCounter).FullName);
			var item = new Item(list.AddItem("a"));
			UpdateCounter.Count = 0;

			item.Title = "b";
			item.Update();
			item.SystemUpdate();
			Assert.Equal(0, UpdateCounter.Count);
			item.Title = "c";
			item.Update(true);
			Assert.Equal(1, UpdateCounter.Count);
			list.GetItemById(item.Id).Update();
			Assert.Equal(2, UpdateCounter.Count);
			Assert.Equal("c", list.GetItemById(item.Id).Title);

			new Item(list.AddItem("d")).Recycle();
			item.Delete();
			Assert.Equal(0, list.Items.Count);
		}

		/// <summary>Copies fill an unsaved item of the other list (fields only it has stay empty); Set reports whether the value changed.</summary>
		[Fact]
		public void CopyTo_fills_a_new_item_and_set_reports_changes()
		{
			var web = LibSite.NewWeb();
			var source = web.NewList("Source", SPListTemplateType.Tasks);
			var target = new ListRepository(web.NewList("Target", SPListTemplateType.Tasks));
			target.List.Fields.Add("Extra", SPFieldType.Text, false);
			var task = new ListRepository(source).Create<Task>();
			task.Title = "Copy me";
			task.TaskDueDate = new DateTime(2024, 2, 1);
			task.Update();

			var copy = task.CopyTo<Task>(target);
			Assert.Equal(0, target.List.Items.Count);
			copy.Update();
			Assert.Equal("Copy me", target.GetEntity<Task>(copy.Id).Title);
			Assert.Equal(new DateTime(2024, 2, 1), target.GetEntity<Task>(copy.Id).TaskDueDate);

			var again = new Task(source.GetItemById(task.Id));
			again.Title = "Copy me";
			Assert.False(again.IsModified);
			again.TaskStatus = "Completed";
			Assert.Equal(new[] { "TaskStatus" }, again.ModifiedFields);
		}

		/// <summary>Entity classes are resolved on several threads at once (as event receivers do), from an empty cache each round.</summary>
		[Fact]
		public void Mapper_resolves_classes_on_several_threads_at_once()
		{
			var item = LibSite.NewWeb().NewList("Parallel", SPListTemplateType.Tasks).AddItem("t", "Task");
			var cache = typeof(ListItemMapper).GetField("_contentTypesToEntity", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
			for (var round = 0; round < 10; round++)
			{
				cache.SetValue(null, null);
				var start = new System.Threading.Barrier(8);
				var results = new object[8];
				var threads = Enumerable.Range(0, 8).Select(i => new System.Threading.Thread(() =>
				{
					start.SignalAndWait();
					try { results[i] = ListItemMapper.GetEntity(item, typeof(ReviewTask).Assembly).GetType(); }
					catch (Exception ex) { results[i] = ex; }
				})).ToList();
				threads.ForEach(t => t.Start());
				threads.ForEach(t => t.Join());
				Assert.All(results, r => Assert.Equal(typeof(Task), r));
			}
		}

		/// <summary>A lazy entity without a positive id throws instead of recursing forever.</summary>
		[Fact]
		public void Lazy_entity_without_id_throws()
		{
			var list = LibSite.NewWeb().NewList("Empty", SPListTemplateType.GenericList);
			Assert.Equal("x", new Item(0, "x", list).Title);
			Assert.ThrowsAny<ArgumentException>(() => new Item(0, "x", list).Id);
		}
	}
}
