using System;
using System.Web.UI;

using Zalvetra.at.SharePoint.Utils;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.HtmlControls;


namespace zalvetra.at.FilterWebpart.FilterFields
{
	/// <summary>
	/// Filters a DateTime field to an inclusive range between two date pickers.
	/// </summary>
	public class FilterDateField : FilterField
	{
		protected DateTimeControl dtMin = new DateTimeControl();
		protected DateTimeControl dtMax = new DateTimeControl();

		private HtmlTable _table;
		private HtmlTable Table
		{
			get
			{
				if (_table == null)
				{
					_table = new HtmlTable();
					HtmlTableRow htmlTableRow = new HtmlTableRow();
					_table.Rows.Add(htmlTableRow);
					HtmlTableCell htmlTableCell = new HtmlTableCell();
					htmlTableCell.Controls.Add(dtMin);
					htmlTableRow.Cells.Add(htmlTableCell);

					htmlTableCell = new HtmlTableCell
					{
						InnerText = "  bis  "
					};
					htmlTableRow.Cells.Add(htmlTableCell);

					htmlTableCell = new HtmlTableCell();
					htmlTableCell.Controls.Add(dtMax);
					htmlTableRow.Cells.Add(htmlTableCell);
				}
				return _table;
			}
		}

		/// <summary>
		/// Gets the min date value.
		/// </summary>
		/// <value>The default min value.</value>
		public DateTime DefaultMinValue
		{
			get { return dtMin.MinDate; }
		}

		/// <summary>
		/// Gets the max date value.
		/// </summary>
		/// <value>The default max value.</value>
		public DateTime DefaultMaxValue
		{
			get { return dtMax.MaxDate; }
		}

		/// <summary>
		/// Gets the min value.
		/// </summary>
		/// <value>The min value.</value>
		public DateTime MinValue
		{
			get
			{
				if (Page != null && Page.IsPostBack)
				{
					// On postback the posted text is read directly, because the controls'
					// SelectedDate isn't loaded yet; text that isn't a valid date is passed over.
					string s = Context.Request.Form[dtMin.UniqueID + "$MinValueDate"];
					DateTime d;
					if (!string.IsNullOrEmpty(s) && DateTime.TryParse(s, out d))
						return d;
				}
				// An empty picker (whose SelectedDate reads as now) falls back to the earliest
				// allowed date.
				return dtMin.SelectedDate > DefaultMinValue && !dtMin.IsDateEmpty ? dtMin.SelectedDate : DefaultMinValue;
			}
		}

		/// <summary>
		/// Gets the max value.
		/// </summary>
		/// <value>The max value.</value>
		public DateTime MaxValue
		{
			get
			{
				if (Page != null && Page.IsPostBack)
				{
					string s = Context.Request.Form[dtMax.UniqueID + "$MaxValueDate"];
					DateTime d;
					if (!string.IsNullOrEmpty(s) && DateTime.TryParse(s, out d))
						return d;
				}
				// Same rule as MinValue, with the latest allowed date as the fallback.
				return dtMax.SelectedDate < DefaultMaxValue && !dtMax.IsDateEmpty ? dtMax.SelectedDate : DefaultMaxValue;
			}
		}

		public override object Value
		{
			get
			{
				return dtMin.SelectedDate;
			}

			set
			{
				EnsureChildControls();
				// FilterControl's Query setter first clears every field with "", which is no date.
				if (string.IsNullOrEmpty(Convert.ToString(value)))
					dtMin.ClearSelection();
				else
					dtMin.SelectedDate = Convert.ToDateTime(value);
			}
		}

		public override Control FilterControl
		{
			get
			{
				return Table;
			}
		}

		protected override IQueryBuilderExpression GetQuery(SPField field)
		{
			if (field != null)
			{
				if (field.Type == SPFieldType.DateTime)
				{
					// Returns no filter when both pickers are empty; in every other case both
					// bounds are applied, defaulting to the control limits.
					if (!dtMin.IsDateEmpty || !dtMax.IsDateEmpty)
					{
						return QueryBuilder.And(new IQueryBuilderExpression[]
						{
							QueryBuilder.Geq(field.InternalName, MinValue),
							QueryBuilder.Leq(field.InternalName, MaxValue)
						});
					}
				}
			}
			return null;
		}

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			dtMin.ID = "MinValue";
			dtMax.ID = "MaxValue";
			dtMin.LocaleId = SPContext.Current.Web.Locale.LCID;
			dtMax.LocaleId = dtMin.LocaleId;
			dtMin.DateOnly = true;
			dtMax.DateOnly = true;
			if (FilterContainer != null && FilterContainer.EnablePartialRendering)
			{
				// With partial rendering, a change calls the client postback function with this
				// field's ControlID, which the web part registers for event validation.
				dtMin.OnValueChangeClientScript = "javascript:doPostBackSearch('" + ControlID + "');";
				dtMax.OnValueChangeClientScript = "javascript:doPostBackSearch('" + ControlID + "');";
			}
			else
			{
				dtMin.AutoPostBack = true;
				dtMax.AutoPostBack = true;
			}
		}

		protected override void CreateChildControls()
		{
			base.CreateChildControls();
			// Posted values are restored unless the postback is a Reset; a Reset clears both
			// pickers instead.
			if (Page != null && Page.IsPostBack && FilterContainer.Event != zalvetra.at.FilterWebpart.FilterControl.EventEnum.Reset)
			{
				if (!string.IsNullOrEmpty(Convert.ToString(MinValue)) && MinValue != DefaultMinValue)
					dtMin.SelectedDate = MinValue;
				if (!string.IsNullOrEmpty(Convert.ToString(MaxValue)) && MaxValue != DefaultMaxValue)
					dtMax.SelectedDate = MaxValue;
			}
			else if (FilterContainer.Event == zalvetra.at.FilterWebpart.FilterControl.EventEnum.Reset)
			{
				dtMin.ClearSelection();
				dtMax.ClearSelection();
			}
		}
	}
}
