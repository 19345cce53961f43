/*
 * Tests the item event receiver base through two receivers bound to a fresh list. RoutingReceiver
 * adds handlers for the adding, added, updating, updated and deleted events, using priorities,
 * content type filters and changed-field filters, and writes each call to a static Log.
 * TaskOnlyReceiver limits its handlers with a class attribute. ListWith creates the list and binds
 * the receiver types; each test then edits items and compares the Log. The logs are static and
 * shared by every list and test, so each test clears them after setup; otherwise events raised
 * while creating items would be counted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Xunit;
using Zalvetra.at.SharePoint.Entities;
using Zalvetra.at.SharePoint.Receiver;

namespace Zalvetra.Tests.SharePoint
{
	/// <summary>A project receiver: handlers by priority, content type, changed fields (all/any), cancel, update, privileged.</summary>
	public class RoutingReceiver : BaseItemReceiver
	{
		/// <summary>
		/// Shared by every RoutingReceiver instance. The updating test compares only the first
		/// entries through Take, because the privileged ItemUpdated handler appends its own entry
		/// after the updating handlers.
		/// </summary>
		public static readonly List<string> Log = new List<string>();

		public RoutingReceiver()
		{
			var updating = new[] { SPEventReceiverType.ItemUpdating };
			// Priority 9 with no filter, so it runs on every update. The expected order "any",
			// "all", "task", "last" shows that lower numbers run first.
			AddItemEventConfig(new ItemEventConfig { Priority = 9, EventTypes = updating, Callback = a => Log.Add("last") });
			// With AllChangedFieldsMustMatch it runs only when both Title and Body changed. A
			// Title-only update leaves it out of the log.
			AddItemEventConfig(new ItemEventConfig { Priority = 2, EventTypes = updating, OnChangedFields = new[] { "Title", "Body" }, AllChangedFieldsMustMatch = true, Callback = a => Log.Add("all") });
			// One changed field is enough here. ChangedValues holds the stored value before the
			// update, so changing Title from "a" to "b" logs "any, was a".
			AddItemEventConfig(new ItemEventConfig { Priority = 1, EventTypes = updating, OnChangedFields = new[] { "Title", "Body" }, Callback = a => Log.Add("any, was " + a.ChangedValues["Title"]) });
			// Runs only for items whose content type is Task. The Item-typed "plain" entry never
			// logs "task".
			AddItemEventConfig(new ItemEventConfig { Priority = 3, EventTypes = updating, ContentTypeIDs = new[] { Task.CTypeId }, Callback = a => Log.Add("task") });
			// Neither ItemAdding handler sets a Priority. The test expects "adding new" before
			// "task added", which matches the order they are added here.
			AddItemEventConfig(new ItemEventConfig { EventTypes = new[] { SPEventReceiverType.ItemAdding }, Callback = Adding });
			AddItemEventConfig(new ItemEventConfig { EventTypes = new[] { SPEventReceiverType.ItemAdding }, ContentTypeIDs = new[] { Task.CTypeId }, Callback = a => Log.Add("task added") });
			// Writes to the entity without calling Update. The adding test still reads this Body
			// back from storage, so the save happens after the ItemAdded handlers.
			AddItemEventConfig(new ItemEventConfig { EventTypes = new[] { SPEventReceiverType.ItemAdded }, ContentTypeIDs = new[] { Task.CTypeId }, Callback = a => ((Task)a.Entity).Body = "filled after add" });
			AddItemEventConfig(new ItemEventConfig { EventTypes = new[] { SPEventReceiverType.ItemUpdated }, Privileged = true, Callback = Privileged });
			AddItemEventConfig(new ItemEventConfig { EventTypes = new[] { SPEventReceiverType.ItemDeleted }, Callback = a => Log.Add("deleted") });
		}

		/// <summary>Reads the posted title from AfterProperties and writes a field back there; "forbidden" cancels.</summary>
		static void Adding(ItemEventArgs args)
		{
			// The as cast yields null when the entity is not a Task, and the handler then returns
			// without logging.
			var task = args.Entity as Task;
			if (task == null) return;
			Log.Add("adding " + task.Title);
			// Set before the item is stored; the adding test reads "(1) High" back from the saved
			// item.
			task.Priority = "(1) High";
			// Cancel is true only for the title "forbidden". The message is set on every call, but
			// it surfaces only as the SPException text of a cancelled add.
			args.Cancel = task.Title == "forbidden";
			args.CancelErrorMessage = "Not allowed";
		}

		static void Privileged(ItemEventArgs args)
		{
			// Logs whether the web and the list item differ from those in the event properties.
			// The privileged test expects "True True" followed by the new title.
			Log.Add("privileged " + (args.Web != args.EventProperties.Web) + " " + (args.Entity.ListItem != args.EventProperties.ListItem) + " " + args.Entity.Title);
			args.DoUpdate = false;
		}
	}

	/// <summary>
	/// The attribute sits on the abstract base. Only TaskOnlySubReceiver is registered, and the
	/// limit is expected to hold for it.
	/// </summary>
	[LimitToContentType(Task.CTYPE_ID)]
	public abstract class TaskOnlyReceiver : BaseItemReceiver
	{
		/// <summary>
		/// A separate log from RoutingReceiver.Log, so entries from the two receivers never mix.
		/// </summary>
		public static readonly List<string> Log = new List<string>();
		protected TaskOnlyReceiver()
		{
			// Logs the title on ItemAdded. With the content type limit, adding an Item and then a
			// Task logs only "task".
			AddItemEventConfig(new ItemEventConfig { EventTypes = new[] { SPEventReceiverType.ItemAdded }, Callback = a => Log.Add(a.Entity.Title) });
			AddItemEventConfig(new ItemEventConfig { EventTypes = new[] { SPEventReceiverType.ItemDeleted }, Callback = a => Log.Add("deleted") });
		}
	}

	/// <summary>
	/// Declares nothing of its own, so all its handlers and its content type limit come from
	/// TaskOnlyReceiver.
	/// </summary>
	public class TaskOnlySubReceiver : TaskOnlyReceiver
	{
	}

	/// <summary>
	/// Test classes in the same xUnit collection are never run in parallel with each other.
	/// </summary>
	[Collection("006 entities")]
	public class ItemReceiverTests
	{
		/// <summary>
		/// Each call makes a new web and list, so receivers are never shared across tests. The Task
		/// content type is added so items can be created as Item or as Task. Each receiver type is
		/// bound by assembly and type name to the five event types.
		/// </summary>
		static SPList ListWith(params Type[] receivers)
		{
			var list = LibSite.NewWeb().NewList("Routed", SPListTemplateType.GenericList, SPBuiltInContentTypeId.Task);
			foreach (var r in receivers)
				foreach (var t in new[] { SPEventReceiverType.ItemAdding, SPEventReceiverType.ItemAdded, SPEventReceiverType.ItemUpdating, SPEventReceiverType.ItemUpdated, SPEventReceiverType.ItemDeleted })
					list.EventReceivers.Add(t, r.Assembly.FullName, r.FullName);
			return list;
		}

		/// <summary>Job 4: handlers run in priority order, filtered by content type and changed fields, with the old values.</summary>
		[Fact]
		public void Handlers_run_by_priority_content_type_and_changed_fields()
		{
			var list = ListWith(typeof(RoutingReceiver));
			var item = list.AddItem("a", "Task");
			// Cleared after the add, so the adding events for "a" are not counted.
			RoutingReceiver.Log.Clear();

			item["Title"] = "b";
			item.Update();
			Assert.Equal(new[] { "any, was a", "task", "last" }, RoutingReceiver.Log.Take(3));
			RoutingReceiver.Log.Clear();
			item["Title"] = "c";
			item["Body"] = "text";
			item.Update();
			// Title and Body both change, so "all" joins the log, and the old Title is now "b".
			Assert.Equal(new[] { "any, was b", "all", "task", "last" }, RoutingReceiver.Log.Take(4));

			// An Item-typed entry; its update must skip the Task-only handler.
			var plain = list.AddItem("plain", "Item");
			RoutingReceiver.Log.Clear();
			plain["Title"] = "plain 2";
			plain.Update();
			Assert.DoesNotContain("task", RoutingReceiver.Log);
		}

		/// <summary>Adding handlers read and write AfterProperties; the entity is saved after ItemAdded handlers; a cancel stops the save with its message.</summary>
		[Fact]
		public void Adding_handlers_use_after_properties_and_cancel_with_message()
		{
			var list = ListWith(typeof(RoutingReceiver));
			RoutingReceiver.Log.Clear();
			var item = list.AddItem("new", "Task");
			Assert.Equal(new[] { "adding new", "task added" }, RoutingReceiver.Log.Take(2));
			var stored = list.GetItemById(item.ID);
			Assert.Equal("(1) High", stored["Priority"]);
			Assert.Equal("filled after add", stored["Body"]);

			// A cancelled add surfaces as an SPException carrying the handler's message. The count
			// stays at the one item added before.
			var ex = Assert.Throws<SPException>(() => list.AddItem("forbidden", "Task"));
			Assert.Equal("Not allowed", ex.Message);
			Assert.Equal(1, list.Items.Count);
		}

		/// <summary>Privileged handlers get the elevated web and a reloaded entity; ItemDeleted handlers run.</summary>
		[Fact]
		public void Privileged_and_deleted_handlers_run()
		{
			var list = ListWith(typeof(RoutingReceiver));
			var item = list.AddItem("p", "Task");
			RoutingReceiver.Log.Clear();
			item["Title"] = "p2";
			item.Update();
			// True True means a separate elevated web and a reloaded item; "p2" shows that the
			// reloaded entity already holds the new title.
			Assert.Contains("privileged True True p2", RoutingReceiver.Log);
			item.Delete();
			// Last, because the delete follows every other event in this test.
			Assert.Equal("deleted", RoutingReceiver.Log.Last());
		}

		/// <summary>Text posted to a rich-text field that is empty in storage counts as a change, and the update goes through.</summary>
		[Fact]
		public void Rich_text_posted_over_an_empty_field_is_a_change()
		{
			var list = ListWith(typeof(RoutingReceiver));
			// A rich-text Note field added after the list exists, so the item created next has it
			// empty.
			list.Fields.AddFieldAsXml("<Field Type=\"Note\" Name=\"Notes\" DisplayName=\"Notes\" RichText=\"TRUE\" />");
			var item = list.AddItem("r", "Task");
			RoutingReceiver.Log.Clear();

			item["Notes"] = "<div>O'Brien called</div>";
			item.Update();
			Assert.Equal("<div>O'Brien called</div>", list.GetItemById(item.ID)["Notes"]);
			// The unfiltered priority 9 handler ran, so the update was not dropped as unchanged.
			Assert.Contains("last", RoutingReceiver.Log);
		}

		/// <summary>A LimitToContentType on a base receiver also limits its subclasses.</summary>
		[Fact]
		public void Content_type_limit_of_a_base_receiver_applies_to_subclasses()
		{
			var list = ListWith(typeof(TaskOnlySubReceiver));
			TaskOnlyReceiver.Log.Clear();
			list.AddItem("item", "Item");
			list.AddItem("task", "Task");
			// The Item add logs nothing; only the Task add logs, with its title.
			Assert.Equal(new[] { "task" }, TaskOnlyReceiver.Log);
		}

		/// <summary>A LimitToContentType receiver runs its ItemDeleted handlers, though the item is gone then.</summary>
		[Fact]
		public void Content_type_limited_receiver_runs_ItemDeleted_handlers()
		{
			var task = ListWith(typeof(TaskOnlySubReceiver)).AddItem("task", "Task");
			TaskOnlyReceiver.Log.Clear();
			task.Delete();
			// The item no longer exists at ItemDeleted, yet the content type limit still lets this
			// handler run.
			Assert.Equal(new[] { "deleted" }, TaskOnlyReceiver.Log);
		}
	}
}
