/*
 * Renders a Gantt chart as an HTML table. Rows of dated intervals are added through AddNewRow and
 * AddNewInterval. Render finds the earliest start and latest finish, widens that range a little
 * and writes four header rows followed by one row per chart row. Year and month headers come from
 * TimeInterval.Split, which cuts the range at calendar boundaries so each header cell spans the
 * right number of day columns. Each row draws its intervals as absolutely positioned divs inside
 * its first day cell, offset in pixels from the range start, and OnPreRender registers a
 * stylesheet scoped to this control.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Web;
using System.Web.UI;
using System.Globalization;
using System.Web.UI.WebControls;
using Sydaza.Utils;

namespace Sydaza.Web.UI
{
	/// <summary>
	/// интервал времени
	/// </summary>
	public class TimeInterval
	{
		/// <summary>
		/// Start and Finish are fixed at construction; the assertion checks their order only in
		/// debug builds.
		/// </summary>
		public readonly DateTime Start, Finish;
	
		public TimeInterval(DateTime start, DateTime finish)
		{
			System.Diagnostics.Debug.Assert(start<=finish);

			Start = start;
			Finish = finish;
		}

		/// <summary>
		/// Whole days between the ends, ignoring leftover hours; day 3 to day 5 of a month gives 2.
		/// </summary>
		public int Days { get { return (Finish - Start).Days; } }

		//разделение интервала на интервалы, не проходящие границы месяца или года
		public enum SplitBy { Months, Years }

		/// <summary>
		/// Cuts the interval at each first day of a month or year. The last piece ends the day
		/// after Finish, so it covers Finish's own day. With months, the 20th of one month to the
		/// 10th of the next gives pieces from the 20th to the next 1st and from that 1st to the
		/// 11th.
		/// </summary>
		public TimeInterval[] Split(SplitBy splitBy)
		{
			ArrayList list = new ArrayList();

			// Starting from midnight keeps every boundary and day count a whole number of days.
			DateTime date = Start.Date;
			for ( ; ; )
			{
				DateTime nextDate;
				switch (splitBy)
				{
					case SplitBy.Months: nextDate = new DateTime(date.Year, date.Month, 1).AddMonths(1); break;
					case SplitBy.Years: nextDate = new DateTime(date.Year + 1, 1, 1); break;
					default: throw new ArgumentException("", "boundary");
				}

				// A boundary after Finish ends the loop. A boundary equal to Finish still splits,
				// leaving a final one-day piece.
				if (nextDate > Finish)
					break;

				list.Add(new TimeInterval(date, nextDate));

				date = nextDate;
			}

			list.Add(new TimeInterval(date, Finish.AddDays(1)));
			return (TimeInterval[])list.ToArray(typeof(TimeInterval));
		}
	}

	public class GanttChartInterval : TimeInterval
	{
		public string Title, Url;
		/// <summary>
		/// Extra CSS properties, from name to value, that RenderIntervalDiv copies onto the
		/// interval's div.
		/// </summary>
		public readonly Hashtable Style = new Hashtable();
	
		public GanttChartInterval(DateTime startTime, DateTime finishTime, string title, string url)
			: base(startTime, finishTime)
		{
			Title = title;
			Url = url;
		}
	}

	/// <summary>
	/// список интервалов
	/// </summary>
	public class GanttChartIntervalList : ArrayList
	{
		/// <summary>
		/// Typed indexer that hides ArrayList's; it casts, so an item of another type added through
		/// Add fails when it is read.
		/// </summary>
		new public GanttChartInterval this[int index] { get { return (GanttChartInterval)base[index]; } }
	}

	/// <summary>
	/// простая строка с интервалами
	/// </summary>
	public class GanttChartRow
	{
		public readonly string Caption;
		public readonly GanttChartIntervalList Intervals = new GanttChartIntervalList();
	
		public GanttChartRow(string caption)
		{
			Caption = caption;
		}

		public GanttChartInterval
			AddNewInterval(DateTime startTime, DateTime finishTime, string title, string url)
		{
			GanttChartInterval result =
				new GanttChartInterval(startTime, finishTime, title, url);
			Intervals.Add(result);
			return result;
		}
	}

	/// <summary>
	/// список строк
	/// </summary>
	public class GanttChartRowList : ArrayList
	{
		new public GanttChartRow this[int index] { get { return (GanttChartRow)base[index]; } }
	}

	[ToolboxData("<{0}:GanttChartControl runat=server></{0}:GanttChartControl>")]
	[DefaultProperty("Text")]
	public class GanttChartControl : WebControl
	{
		/// <summary>
		/// Pixel sizes used both in inline widths and in the generated stylesheet; as bytes each
		/// stays within 0 to 255.
		/// </summary>
		public byte GridLinesWidth = 1;
		public byte DayWidth = 30, DayHeight = 10, DayIndent = 8;
		public readonly string BorderColorName = "buttonshadow", BackColorName = "buttonface"; 

		/// <summary>
		/// Fixed culture for month and day names in the headers, independent of the request's
		/// culture.
		/// </summary>
		private CultureInfo FCulture = new CultureInfo(1049);
		public readonly GanttChartRowList Rows = new GanttChartRowList();

		public GanttChartRow AddNewRow(string caption)
		{
			GanttChartRow result = new GanttChartRow(caption);
			Rows.Add(result);
			return result;
		}

		
		/// <summary>
		/// CSS class name built from the client ID, so each chart's stylesheet applies only to its
		/// own table.
		/// </summary>
		private string cssName { get { return "GanttChart" + this.ClientID; } }

		/// <summary>
		/// With no intervals in any row it returns false and today's date for both ends. Otherwise
		/// it returns true with the earliest Start and latest Finish over all rows, cut to the
		/// date.
		/// </summary>
		public bool FindBoundingDates(out DateTime startDate, out DateTime finishDate)
		{
			bool first = false; DateTime start = DateTime.Now, finish = start;

			foreach (GanttChartRow row in Rows)
				foreach (GanttChartInterval interval in row.Intervals)
					if (first)
					{
						if (interval.Start < start) start = interval.Start;
						if (interval.Finish > finish) finish = interval.Finish;
					}
					else
					{
						start = interval.Start; finish = interval.Finish;
						first = true;
					}

			startDate = start.Date; finishDate = finish.Date;
			return first;
		}

		private string ToPixelStr(int value) { return Unit.Pixel(value).ToString(); }
	
		private void RenderMonthsOrYearsTds(
			HtmlTextWriter output, DateTime startDate, DateTime finishDate,
			TimeInterval.SplitBy splitBy)
		{
			// Month headers show the full month name with the year; year headers show only the
			// year.
			string dateFormat = splitBy==TimeInterval.SplitBy.Months ? "MMMM yyyy" : "yyyy";

			TimeInterval[] intervals = new TimeInterval(startDate, finishDate).Split(splitBy);

			for (int i = 0; i < intervals.Length; i++)
			{
				TimeInterval interval = intervals[i];
				// Each header cell spans as many day columns as its piece has days.
				output.AddAttribute(HtmlTextWriterAttribute.Colspan, interval.Days.ToString());
				output.AddAttribute(HtmlTextWriterAttribute.Class, "Header");
				output.RenderBeginTag(HtmlTextWriterTag.Td);

				// The width covers the spanned day cells and the grid lines between them, but not
				// the last one; with DayWidth 30, grid 1 and 3 days that is 31*3-1 = 92 pixels.
				int wd = (DayWidth + GridLinesWidth) * interval.Days - GridLinesWidth;

				output.AddStyleAttribute(HtmlTextWriterStyle.Width, ToPixelStr(wd));
				output.RenderBeginTag(HtmlTextWriterTag.Div);

				string s = interval.Start.ToString(dateFormat, FCulture);
				// Non-breaking spaces keep a month name and its year on one line.
				output.Write(s.Replace(" ", "&nbsp;"));

				output.RenderEndTag(); //div
				output.RenderEndTag(); //td
			} //for
		}

		/// <summary>
		/// One header cell per day, finish included; startDate is a by-value parameter, so
		/// advancing it leaves the caller's value unchanged.
		/// </summary>
		private void RenderDaysTds(
			HtmlTextWriter output, DateTime startDate, DateTime finishDate,
			string dayFormat)
		{
			for ( ; startDate <= finishDate; startDate += TimeSpan.FromDays(1))
			{
				output.AddAttribute(HtmlTextWriterAttribute.Class, "Header");
				output.RenderBeginTag(HtmlTextWriterTag.Td);
				output.RenderBeginTag(HtmlTextWriterTag.Div);

				string s = startDate.ToString(dayFormat, FCulture);
				output.Write(s);

				output.RenderEndTag(); //div
				output.RenderEndTag(); //td
			}
		}

		private void RenderRowTr(
			HtmlTextWriter output, DateTime startDate, DateTime finishDate,
			GanttChartRow row)
		{
			output.RenderBeginTag(HtmlTextWriterTag.Tr);

			output.AddAttribute(HtmlTextWriterAttribute.Class, "Caption");
			output.AddAttribute("nowrap", "true");
			output.RenderBeginTag(HtmlTextWriterTag.Td);
			output.RenderBeginTag(HtmlTextWriterTag.Div);

			// The caption is HTML-encoded before it is written into the cell.
			output.Write(HttpUtility.HtmlEncode(row.Caption));

			output.RenderEndTag(); //div
			output.RenderEndTag(); //td

			bool first = true;
			for ( ; startDate <= finishDate; startDate += TimeSpan.FromDays(1))
			{
				// Month ends get a class that the stylesheet gives a right border.
				bool lastDayOfMonth = DateTime.DaysInMonth(startDate.Year, startDate.Month) == startDate.Day;

				StringCollection styles = new StringCollection();
				if (startDate.DayOfWeek == DayOfWeek.Saturday || startDate.DayOfWeek == DayOfWeek.Sunday)
					styles.Add("NonWorkingDay");
				if (lastDayOfMonth)
					styles.Add("LastDayOfMonth");
				// The FirstTd class gets a height in the stylesheet that makes room for the
				// interval bars.
				if (first)
					styles.Add("FirstTd");

				string styleAttributeValue = StrUtils.Join(styles, "{0}", " ");

				if (!StrUtils.IsNullOrEmpty(styleAttributeValue))
					output.AddAttribute(HtmlTextWriterAttribute.Class, styleAttributeValue);
				output.RenderBeginTag(HtmlTextWriterTag.Td);

				// All of the row's intervals are written inside the first day cell, and their
				// margins shift them over the later days.
				if (first)
				{
					first = false;

					foreach (GanttChartInterval interval in row.Intervals)
						RenderIntervalDiv(output, startDate, interval);
				}
				else
					if (lastDayOfMonth)
					{
						output.RenderBeginTag(HtmlTextWriterTag.Div);
						output.RenderEndTag(); //div
					}


				output.RenderEndTag(); //td
			}

			output.RenderEndTag(); //tr
		} //RenderRowTr

		private void RenderIntervalDiv(
			HtmlTextWriter output, DateTime startDate,
			GanttChartInterval interval)
		{
			// A day column is DayWidth plus one grid line wide.
			int dayWidth = DayWidth + GridLinesWidth;

			// эти смещения не совсем достоверны. но - по горизонтали достоверны, а по вертикали - какая разница. 
			int left = (int)(dayWidth * (interval.Start - startDate).TotalDays); 
			// Offsets are the fractional days from the range start, times the column width,
			// truncated to pixels; an interval 2.5 days in with width 31 gets left 77.
			int right = (int)(dayWidth * (interval.Finish - startDate).TotalDays);
			
			output.AddAttribute(HtmlTextWriterAttribute.Class, "Interval");
			foreach (string key in interval.Style.Keys)
				output.AddStyleAttribute(key, (string)interval.Style[key]);
			// Absolute positioning takes the bar out of the cell's layout, so it can reach across
			// later cells.
			output.AddStyleAttribute("position", "absolute");
			output.AddStyleAttribute("overflow", "hidden");
			output.AddStyleAttribute("margin-top", ToPixelStr(DayIndent));
			output.AddStyleAttribute("margin-left", ToPixelStr(left));
			output.AddStyleAttribute(HtmlTextWriterStyle.Width, ToPixelStr(right - left));
			output.AddStyleAttribute(HtmlTextWriterStyle.Height, ToPixelStr(DayHeight));

			if (!StrUtils.IsNullOrEmpty(interval.Title))
			{
				output.AddAttribute(HtmlTextWriterAttribute.Title, interval.Title);
			}

			if (!StrUtils.IsNullOrEmpty(interval.Url))
			{
				// An interval with a URL gets a hand cursor and an onclick that passes the
				// JavaScript-encoded URL to navigate.
				output.AddStyleAttribute("cursor", "hand");
				output.AddAttribute(HtmlTextWriterAttribute.Onclick, string.Format("javascript:navigate('{0}')", HttpUtility.JavaScriptStringEncode(interval.Url)));
			}

			output.RenderBeginTag(HtmlTextWriterTag.Div);
			output.RenderEndTag();
		}

		/// <summary>
		/// A blank corner cell spans the four header rows (years, months, day numbers, day names),
		/// and the data rows follow. Every row uses the same start and finish, so the columns line
		/// up.
		/// </summary>
		protected override void Render(HtmlTextWriter output)
		{
			output.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
			output.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "0");
			output.AddAttribute(HtmlTextWriterAttribute.Class, this.cssName);
			output.RenderBeginTag(HtmlTextWriterTag.Table);

			DateTime startDate, finishDate;
			// The boolean result is ignored; with no intervals the range is just today.
			FindBoundingDates(out startDate, out finishDate);

			// расширяем интервал до календарных месяцев, чтобы были видны шапки нахва. 
			if (startDate.Day > 25) startDate = new DateTime(startDate.Year, startDate.Month, 25);
			// With the line above, a start on the 28th moves back to the 25th and a finish on the
			// 2nd moves on to the 5th.
			if (finishDate.Day < 5) finishDate = new DateTime(finishDate.Year, finishDate.Month, 5);

			output.RenderBeginTag(HtmlTextWriterTag.Tr);

			output.AddAttribute(HtmlTextWriterAttribute.Rowspan, "4");
			output.AddAttribute(HtmlTextWriterAttribute.Class, "Header");
			output.RenderBeginTag(HtmlTextWriterTag.Td);
			output.RenderBeginTag(HtmlTextWriterTag.Div);
			output.RenderEndTag(); //div
			output.RenderEndTag(); //td

			RenderMonthsOrYearsTds(output, startDate, finishDate, TimeInterval.SplitBy.Years);
			output.RenderEndTag(); //tr

			output.RenderBeginTag(HtmlTextWriterTag.Tr);
			RenderMonthsOrYearsTds(output, startDate, finishDate, TimeInterval.SplitBy.Months);
			output.RenderEndTag(); //tr

			output.RenderBeginTag(HtmlTextWriterTag.Tr);
			RenderDaysTds(output, startDate, finishDate, "dd");
			output.RenderEndTag(); //tr

			output.RenderBeginTag(HtmlTextWriterTag.Tr);
			RenderDaysTds(output, startDate, finishDate, "ddd");
			output.RenderEndTag(); //tr

			//строки

			foreach (GanttChartRow row in Rows)
				RenderRowTr(output, startDate, finishDate, row);

			output.RenderEndTag(); //table
		}
	
		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);

			// In the template, {0} is the control's class, {1} the grid width, {2} the border
			// color, {3} the header background, {4} DayWidth and {5} the first-cell height;
			// doubled braces come out as literal CSS braces.
			string style =
"<style>\n" +
"TABLE.{0} {{ border: {1} solid {2}; }} \n" + // наружный край таблицы
"TABLE.{0} TD {{ font-family: arial; font-size: 8pt; }} \n" + // семейство шрифтов по умолчанию;
			
"TABLE.{0} TD.Header {{ text-align: center; background-color: {3}; border: {1} solid {2}; border-left: none; border-top: none; }} \n" + // края по умолчанию: нижний и правый 
"TABLE.{0} TD.Header DIV {{ overflow: hidden; width: {4}; }} \n" +
"TABLE.{0} TD.Caption {{ background-color: {3}; border: {1} solid {2}; border-left: none; border-top: none; }} \n" + // края по умолчанию: нижний и правый
"TABLE.{0} TD.Caption DIV {{ overflow: hidden; margin-left: 2px; margin-right: 2px; text-align: left; vertical-align: top; }} \n" +

"TABLE.{0} TD.NonWorkingDay {{ background-color: whitesmoke; }} \n" + // выходные
"TABLE.{0} TD.LastDayOfMonth {{ border-right: {1} solid {2}; }} \n" + // конец месяца
"TABLE.{0} TD.LastDayOfMonth DIV {{ overflow: hidden; width: {4}; }} \n" + // конец месяца
"TABLE.{0} TD.FirstTd {{ text-align: left; vertical-align: top; height: {5} }} \n" + // первая клетка каждой строки

"TABLE.{0} TD DIV.Interval {{ overflow: hidden; background-color: lavender; border: 1px solid {2}; }} \n" + // отрезки

"</style>\n";
			// The first-cell height is DayHeight plus DayIndent on both sides: 8*2+10 = 26 pixels
			// with the defaults.
			string script = string.Format(style, cssName, ToPixelStr(GridLinesWidth), BorderColorName, BackColorName, ToPixelStr(DayWidth), ToPixelStr(DayIndent * 2 + DayHeight));
			
			// Registered with cssName as the key, so a given control ID adds the block only once
			// per page.
			this.Page.ClientScript.RegisterClientScriptBlock(typeof(GanttChartControl), cssName, script);
		}	
	}
}
