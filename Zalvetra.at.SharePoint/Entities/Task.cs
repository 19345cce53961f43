/*
 * Task entity for content type 0x0108. Its ContentType attribute lets ListItemMapper choose this
 * class for items whose content type descends from that ID, and each property reads or writes one
 * field by its internal name through Get and Set. The constructors only forward to Item and match
 * the argument lists that ListItemMapper passes to Activator.
 */
namespace Zalvetra.at.SharePoint.Entities
{
  using System;

  using Microsoft.SharePoint;

  /// <summary>Models a Tasks</summary>
  [ContentType(CTYPE_ID)]
  public class Task : Item
  {
    public const string CTYPE_ID = "0x0108";

    /// <summary>
    /// Parsed once from CTYPE_ID, the same string the attribute above uses.
    /// </summary>
    public static readonly SPContentTypeId CTypeId = new SPContentTypeId(CTYPE_ID);

    public const string PERCENT_COMPLETE = "PercentComplete";
    public const string START_DATE       = "StartDate";
    public const string TASK_STATUS      = "TaskStatus";
    public const string TASK_DUE_DATE    = "TaskDueDate";
    public const string PRIORITY         = "Priority";
    public const string BODY             = "Body";
    public const string ASSIGNED_TO      = "AssignedTo";

    #region SharePoint Field

    public double PercentComplete
    {
      get { return this.Get<double>(PERCENT_COMPLETE); }
      set { this.Set(PERCENT_COMPLETE, value); }
    }

    public DateTime StartDate
    {
      get { return this.Get<DateTime>(START_DATE); }
      set { this.Set(START_DATE, value); }
    }

    public string TaskStatus
    {
      get { return this.Get<string>(TASK_STATUS); }
      set { this.Set(TASK_STATUS, value); }
    }

    public DateTime TaskDueDate
    {
      get { return this.Get<DateTime>(TASK_DUE_DATE); }
      set { this.Set(TASK_DUE_DATE, value); }
    }

    public string Priority
    {
      get { return this.Get<string>(PRIORITY); }
      set { this.Set(PRIORITY, value); }
    }

    public string Body
    {
      get { return this.Get<string>(BODY); }
      set { this.Set(BODY, value); }
    }

    public SPUser AssignedTo
    {
      // The cast throws InvalidCastException when GetUserOrGroup returns anything other than an
      // SPUser, such as a group.
      get { return (SPUser)this.GetUserOrGroup(ASSIGNED_TO); }
      set { this.SetUserOrGroup(ASSIGNED_TO, value); }
    }

    #endregion

    #region Constructors

    public Task(int id, string title) : base(id, title) { }

    /// <summary>
    /// This is the form that ListItemMapper.GetEntity&lt;TEntity&gt;(id, title, list) calls.
    /// </summary>
    public Task(int id, string title, SPList list) : base(id, title, list) { }

    public Task(SPItemEventProperties eventProperties, SPWeb web) : base(eventProperties, web) { }

    public Task(SPListItem listItem) : base(listItem) { }

    public Task(SPItemEventProperties eventProperties, SPListItem listItem, SPWeb web) : base(eventProperties, listItem, web) { }

    #endregion
  }
}
