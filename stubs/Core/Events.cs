// Plain in-memory stand-in for SharePoint (not SharePoint): item event receivers, their registrations, and item save/delete running them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Microsoft.SharePoint
{
	/// <summary>
	/// Runs item events for an in-memory list model. SPItemStore.Save and Delete build an
	/// SPItemEventProperties, run the list's -ing receivers in SequenceNumber order and stop if one
	/// cancels. Save then applies what the receivers left in AfterProperties, writes the row and
	/// runs the -ed receivers with a fresh properties object. Only registrations stored through a
	/// definition's Update are found, and a thread-static flag set through EventFiringEnabled turns
	/// all firing off for the current thread.
	/// </summary>
	public enum SPEventReceiverType
	{
		InvalidReceiver = -1,
		ItemAdding = 1, ItemUpdating = 2, ItemDeleting = 3, ItemCheckingIn = 4, ItemCheckingOut = 5, ItemUncheckingOut = 6, ItemAttachmentAdding = 7,
		ItemAttachmentDeleting = 8, ItemFileMoving = 9,
		FieldAdding = 101, FieldUpdating = 102, FieldDeleting = 103,
		ListAdding = 104, ListDeleting = 105,
		SiteDeleting = 201, WebDeleting = 202, WebMoving = 203, WebAdding = 204,
		ItemAdded = 10001, ItemUpdated = 10002, ItemDeleted = 10003, ItemCheckedIn = 10004, ItemCheckedOut = 10005, ItemUncheckedOut = 10006,
		ItemAttachmentAdded = 10007, ItemAttachmentDeleted = 10008, ItemFileMoved = 10009, ItemFileConverted = 10010,
		FieldAdded = 10101, FieldUpdated = 10102, FieldDeleted = 10103, ListAdded = 10104, ListDeleted = 10105,
		SiteDeleted = 10201, WebDeleted = 10202, WebMoved = 10203, WebProvisioned = 10204,
		EmailReceived = 20000, ContextEvent = 32766
	}

	public enum SPEventReceiverStatus { Continue = 0, CancelNoError = 1, CancelWithError = 2, CancelWithRedirectUrl = 3 }

	/// <summary>A receiver registration: which class (by assembly and class name) handles which event.</summary>
	public partial class SPEventReceiverDefinition
	{
		readonly SPEventReceiverDefinitionCollection owner;
		internal SPEventReceiverDefinition(SPEventReceiverDefinitionCollection owner) { this.owner = owner; Id = Guid.NewGuid(); }
		public Guid Id { get; }
		public string Name { get; set; }
		public SPEventReceiverType Type { get; set; }
		public string Assembly { get; set; }
		public string Class { get; set; }
		public string Data { get; set; }
		public int SequenceNumber { get; set; } = 10000;
		public void Update() { owner.Register(this); }
		public void Delete() { owner.Remove(this); }
	}

	public partial class SPEventReceiverDefinitionCollection : IEnumerable
	{
		readonly List<SPEventReceiverDefinition> defs = new List<SPEventReceiverDefinition>();
		internal SPEventReceiverDefinitionCollection(SPList list) { List = list; }
		internal SPList List { get; }
		internal IEnumerable<SPEventReceiverDefinition> Definitions { get { return defs; } }

		public int Count { get { return defs.Count; } }
		public SPEventReceiverDefinition this[int index] { get { return defs[index]; } }
		public SPEventReceiverDefinition this[Guid id] { get { return defs.First(d => d.Id == id); } }

		/// <summary>A new definition; it is registered by its Update().</summary>
		public SPEventReceiverDefinition Add() { return new SPEventReceiverDefinition(this); }
		public void Add(SPEventReceiverType receiverType, string assembly, string className)
		{
			var d = new SPEventReceiverDefinition(this) { Type = receiverType, Assembly = assembly, Class = className };
			d.Update();
		}
		internal void Register(SPEventReceiverDefinition d) { if (!defs.Contains(d)) defs.Add(d); }
		internal void Remove(SPEventReceiverDefinition d) { defs.Remove(d); }
		public IEnumerator GetEnumerator() { return defs.ToList().GetEnumerator(); }
	}

	/// <summary>Values of an event (AfterProperties/BeforeProperties): null for a missing key, enumerates DictionaryEntry.</summary>
	public partial class SPItemEventDataCollection : IEnumerable
	{
		readonly Dictionary<string, object> values = new Dictionary<string, object>();
		readonly List<string> order = new List<string>();
		public object this[string key]
		{
			get { object v; return values.TryGetValue(key, out v) ? v : null; }
			set { if (!values.ContainsKey(key)) order.Add(key); values[key] = value; }
		}
		public int Count { get { return values.Count; } }
		public void ChangedProperties() { }
		public IEnumerator GetEnumerator() { return order.Select(k => new DictionaryEntry(k, values[k])).ToList().GetEnumerator(); }
	}

	public abstract partial class SPEventPropertiesBase : IDisposable
	{
		SPEventReceiverStatus status;
		bool cancel;
		public SPEventReceiverType EventType { get; internal set; }
		public string ReceiverData { get; internal set; }
		public string ErrorMessage { get; set; }
		public bool Cancel
		{
			get { return cancel; }
			set { cancel = value; if (value && status == SPEventReceiverStatus.Continue) status = SPEventReceiverStatus.CancelWithError; if (!value) status = SPEventReceiverStatus.Continue; }
		}
		public SPEventReceiverStatus Status
		{
			get { return status; }
			set { status = value; cancel = value != SPEventReceiverStatus.Continue; }
		}
		public void Dispose() { }
	}

	public partial class SPItemEventProperties : SPEventPropertiesBase
	{
		internal SPList List0;
		SPWeb web;
		public SPItemEventProperties() { AfterProperties = new SPItemEventDataCollection(); BeforeProperties = new SPItemEventDataCollection(); }

		public Guid ListId { get { return List0 == null ? Guid.Empty : List0.ID; } }
		public string ListTitle { get { return List0 == null ? null : List0.Title; } }
		public SPList List { get { return List0; } }
		public int ListItemId { get; internal set; }
		public SPListItem ListItem { get; internal set; }
		public Guid SiteId { get { return web == null ? Guid.Empty : web.Site.ID; } }
		public Guid WebId { get { return web == null ? Guid.Empty : web.ID; } }
		/// <summary>The event's web (a different object than OpenWeb returns).</summary>
		public SPWeb Web { get { return web; } internal set { web = value; } }
		public SPItemEventDataCollection AfterProperties { get; }
		public SPItemEventDataCollection BeforeProperties { get; }
		public string AfterUrl { get; internal set; }
		public SPWeb OpenWeb() { return new SPSite(SiteId).OpenWeb(WebId); }
	}

	public abstract partial class SPEventReceiverBase
	{
		[ThreadStatic] static bool firingDisabled;
		internal static bool FiringDisabled { get { return firingDisabled; } }

		/// <summary>Whether events fire for changes made on the current thread.</summary>
		protected bool EventFiringEnabled { get { return !firingDisabled; } set { firingDisabled = !value; } }
		[Obsolete("Use EventFiringEnabled")] protected void DisableEventFiring() { firingDisabled = true; }
		[Obsolete("Use EventFiringEnabled")] protected void EnableEventFiring() { firingDisabled = false; }
	}

	public partial class SPItemEventReceiver : SPEventReceiverBase
	{
		public virtual void ItemAdding(SPItemEventProperties properties) { }
		public virtual void ItemAdded(SPItemEventProperties properties) { }
		public virtual void ItemUpdating(SPItemEventProperties properties) { }
		public virtual void ItemUpdated(SPItemEventProperties properties) { }
		public virtual void ItemDeleting(SPItemEventProperties properties) { }
		public virtual void ItemDeleted(SPItemEventProperties properties) { }
	}

	/// <summary>Saving and deleting items: runs the list's registered receivers around the change, as SharePoint does.</summary>
	internal static class SPItemStore
	{
		internal static void Save(SPListItem item, bool touchEditor)
		{
			var list = item.List;
			var isNew = item.Row == null;
			var web = list.ParentWeb;
			var props = NewProperties(list, isNew ? SPEventReceiverType.ItemAdding : SPEventReceiverType.ItemUpdating);
			foreach (var key in item.Assigned) props.AfterProperties[key] = SPFieldValues.ToPropertyString(item.Values[key]);
			if (!isNew)
			{
				props.ListItem = new SPListItem(list, item.Row);
				props.ListItemId = item.ID;
				foreach (var key in item.Assigned) { object v; if (item.Row.TryGetValue(key, out v)) props.BeforeProperties[key] = SPFieldValues.ToPropertyString(v); }
			}
			if (!Fire(list, props)) return;

			// values the -ing receivers put into AfterProperties are saved with the item
			foreach (DictionaryEntry e in props.AfterProperties)
			{
				var f = list.Fields.Find((string)e.Key);
				if (f == null) continue;
				var name = f.InternalName == "ContentType" ? null : f.InternalName;
				if (name == null) continue;
				var v = SPFieldValues.Normalize(f, e.Value, web);
				object old;
				if (!item.Values.TryGetValue(name, out old) || !Equals(old, v)) item.Values[name] = v;
			}

			var now = DateTime.Now;
			var user = web.CurrentUser;
			if (isNew)
			{
				var id = list.NextId++;
				item.Values["ID"] = id;
				item.Values["Created"] = now;
				item.Values["Author"] = user.ID + ";#" + user.Name;
				if (string.IsNullOrEmpty(Convert.ToString(item.Values["FileLeafRef"]))) item.Values["FileLeafRef"] = id + "_.000";
			}
			if (touchEditor || isNew)
			{
				item.Values["Modified"] = now;
				item.Values["Editor"] = user.ID + ";#" + user.Name;
			}
			if (Convert.ToInt32(item.Values["FSObjType"]) == 1 && !list.IsLibrary) item.Values["Title"] = item.Values["FileLeafRef"];
			if (isNew)
			{
				item.Row = new Dictionary<string, object>(item.Values, StringComparer.OrdinalIgnoreCase);
				list.Rows.Add(item.Row);
			}
			else
			{
				item.Row.Clear();
				foreach (var kv in item.Values) item.Row[kv.Key] = kv.Value;
			}
			var after = props.AfterProperties;
			item.Assigned.Clear();

			var ed = NewProperties(list, isNew ? SPEventReceiverType.ItemAdded : SPEventReceiverType.ItemUpdated);
			ed.ListItem = new SPListItem(list, item.Row);
			ed.ListItemId = item.ID;
			foreach (DictionaryEntry e in after) ed.AfterProperties[(string)e.Key] = e.Value;
			foreach (DictionaryEntry e in props.BeforeProperties) ed.BeforeProperties[(string)e.Key] = e.Value;
			// The -ed receivers run synchronously on the saving thread, before Save returns;
			// SharePoint by default runs ItemAdded and ItemUpdated asynchronously unless the
			// registration asks for synchronous execution, and these definitions have no such
			// setting.
			Fire(list, ed);
		}

		internal static void Delete(SPListItem item)
		{
			var list = item.List;
			if (item.Row == null) return;
			var props = NewProperties(list, SPEventReceiverType.ItemDeleting);
			props.ListItem = new SPListItem(list, item.Row);
			props.ListItemId = item.ID;
			if (!Fire(list, props)) return;
			var id = item.ID;
			var path = item.FileRef;
			var isFolder = Convert.ToInt32(item.Row["FSObjType"]) == 1;
			list.Rows.Remove(item.Row);
			if (isFolder) list.Rows.RemoveAll(r => ((string)r["FileDirRef"] + "/").StartsWith(path + "/", StringComparison.OrdinalIgnoreCase));
			var ed = NewProperties(list, SPEventReceiverType.ItemDeleted);
			ed.ListItemId = id;
			Fire(list, ed);
		}

		static SPItemEventProperties NewProperties(SPList list, SPEventReceiverType type)
		{
			var web = list.ParentWeb;
			return new SPItemEventProperties { List0 = list, EventType = type, Web = new SPWeb(web.Site, web.S) };
		}

		/// <summary>Runs the receivers registered for the event; false when an -ing receiver cancelled (SPException unless CancelNoError).</summary>
		static bool Fire(SPList list, SPItemEventProperties props)
		{
			if (SPEventReceiverBase.FiringDisabled) return true;
			foreach (var def in list.EventReceivers.Definitions.Where(d => d.Type == props.EventType).OrderBy(d => d.SequenceNumber).ToList())
			{
				var receiver = (SPItemEventReceiver)Activator.CreateInstance(FindType(def.Assembly, def.Class));
				props.ReceiverData = def.Data;
				// Only the six add, update and delete item events reach a receiver method here. A
				// receiver registered for another type, such as check-in or attachment events, is
				// never called, whereas SharePoint raises those events too.
				switch (props.EventType)
				{
					case SPEventReceiverType.ItemAdding: receiver.ItemAdding(props); break;
					case SPEventReceiverType.ItemAdded: receiver.ItemAdded(props); break;
					case SPEventReceiverType.ItemUpdating: receiver.ItemUpdating(props); break;
					case SPEventReceiverType.ItemUpdated: receiver.ItemUpdated(props); break;
					case SPEventReceiverType.ItemDeleting: receiver.ItemDeleting(props); break;
					case SPEventReceiverType.ItemDeleted: receiver.ItemDeleted(props); break;
				}
				if ((int)props.EventType < 10000 && props.Status != SPEventReceiverStatus.Continue)
				{
					if (props.Status == SPEventReceiverStatus.CancelNoError) return false;
					throw new SPException(string.IsNullOrEmpty(props.ErrorMessage) ? "An event receiver has canceled the request." : props.ErrorMessage);
				}
			}
			return true;
		}

		/// <summary>The receiver class, found by assembly (full or simple name) and class name, as SharePoint loads it.</summary>
		internal static Type FindType(string assembly, string className)
		{
			var simple = new AssemblyName(assembly).Name;
			var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == simple) ?? System.Reflection.Assembly.Load(simple);
			var t = asm.GetType(className);
			if (t == null) throw new SPException("Could not load the type " + className + " from " + assembly + ".");
			return t;
		}
	}
}
