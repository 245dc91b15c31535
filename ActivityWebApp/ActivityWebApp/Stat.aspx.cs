/*
 * Renders a Gantt chart of activity state histories, filtered by kind (active, finished, or both)
 * and by a minimum start date. Page_Load rebuilds the filter controls on every request. The chart
 * is built later, in PreRender, from the list and date box created in that same request. Each
 * chart row walks one activity's history tree, and the interval styles match the legend added
 * below the chart.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Sydaza.ObnoDex.Runtime;
using Sydaza.ObnoDex.Activity;
using Sydaza.ObnoDex.Web;
using Sydaza.Web.UI;


namespace ActivityWebApp
{
	public class Stat : WebPage
	{
    protected PlaceHolder FilterPlaceHolder;
    protected PlaceHolder DiagramPlaceHolder;
    protected DropDownList ActivityKindList;
    protected DateTimeBox StartDateTimeBox;
    private void Page_Load(object sender, System.EventArgs e)
    {
      CreateFilterControls();
    }

    #region Web Form Designer generated code
    override protected void OnInit(EventArgs e)
    {
      //
      // CODEGEN: This call is required by the ASP.NET Web Form Designer.
      //
      InitializeComponent();
      base.OnInit(e);
    }
		
    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {    
      this.Load += new System.EventHandler(this.Page_Load);
      this.PreRender+=new EventHandler(Stat_PreRender);
    }
    #endregion

    private ActivitySession FActivitySession;
    public ActivitySession ActivitySession
    {
      get
      {
        if (FActivitySession == null)
          FActivitySession = new ActivitySession(Session);
        return FActivitySession;
      }
    }

    /// <summary>
    /// Walks the history tree depth-first. A node with no Start children is drawn as one interval
    /// on the row, and the method then recurses into the Start children before the Next nodes. As a
    /// result, only leaf states become visible intervals, and all of them land on the caller's
    /// single row.
    /// </summary>
    private void ProcessStateHistory(GanttChartRow row, StateHistory history)
    {
      if (history.Start.Count == 0)
      {
        DateTime now = DateTime.Now;
        // A MinValue end date marks a state that has not ended, so its interval is drawn up to the
        // current time.
        DateTime endDate = history.EndDate == DateTime.MinValue ? now : history.EndDate;
        GanttChartInterval ivl = 
          row.AddNewInterval(
              history.StartDate, 
              endDate,
              history.Name, 
              "ActivityHistory.aspx?id=" + history.StateId);
        ivl.Style.Add("border", "0");
        ivl.Style.Add("filter", "progid:DXImageTransform.Microsoft.Alpha(opacity=50)");
        // Active states get a patterned background image, expired or current. Finished states get
        // a solid colour and a right border, so adjacent finished intervals stay visually
        // separated.
        if (history.IsActive)
        {
          if (history.Expired)
          {
            ivl.Style.Add("background", "url('bg_expired.gif')"); 
          }
          else
          {
            ivl.Style.Add("background", "url('bg_current.gif')");
          }
        }
        else
        {
          ivl.Style.Add("border-right", "1px solid black");
          if (history.Expired)
          {
            ivl.Style.Add("background-color", "red"); 
          }
          else
          {
            ivl.Style.Add("background-color", "rgb(0, 128, 192)"); 
          }
        }

      }

      foreach(StateHistory nextHist in history.Start)
        ProcessStateHistory(row, nextHist);
      foreach(StateHistory nextHist in history.Next)
        ProcessStateHistory(row, nextHist);
    }

    private void CreateFilterControls()
    {
      // Clearing first keeps the filter from being duplicated in the placeholder.
      FilterPlaceHolder.Controls.Clear();
      LinkButton updateButton = new LinkButton();
      ActivityKindList = new DropDownList();
      ActivityKindList.Items.Add(new ListItem("активные", "active"));
      ActivityKindList.Items.Add(new ListItem("завершенные", "done"));
      ActivityKindList.Items.Add(new ListItem("все", "all"));

      StartDateTimeBox = new DateTimeBox();
      // The default filter shows activities started after January 1 of the current year.
      StartDateTimeBox.Value = new DateTime(DateTime.Now.Year, 1, 1);

      updateButton.Text = "Обновить";

      Utils.WriteText(FilterPlaceHolder, "Показывать ");
      FilterPlaceHolder.Controls.Add(ActivityKindList);
      Utils.WriteText(FilterPlaceHolder, ", начатые после ");
      FilterPlaceHolder.Controls.Add(StartDateTimeBox);
      Utils.WriteText(FilterPlaceHolder, ". ");
      FilterPlaceHolder.Controls.Add(updateButton);
    }

    private void CreateDiagram()
    {
      DiagramPlaceHolder.Controls.Clear();
      GanttChartControl chart = new GanttChartControl();
      chart.DayWidth = 20;
      DataId[] ids;
      // An unrecognized value falls to the default branch and yields no ids, which ends in the
      // "nothing found" message below.
      switch(ActivityKindList.SelectedItem.Value)
      {
        case "active" : ids = ActivitySession.GetAllTopActivitiesIds(); break;
        case "done" : ids = ActivitySession.GetAllTopHistoryActivitiesIds(); break;
        case "all" : 
          DataId[] active = ActivitySession.GetAllTopActivitiesIds();
          DataId[] done = ActivitySession.GetAllTopHistoryActivitiesIds();
          // In "all", active ids come first and finished ids follow. For example, 3 active and 2
          // finished ids give a 5-element array with the finished ids at indexes 3 and 4.
          ids = new DataId[active.Length + done.Length];
          active.CopyTo(ids, 0);
          done.CopyTo(ids, active.Length);
          break;
        default :
          ids = new DataId[0];
          break;
      }

      int count = 0;
      foreach(DataId id in ids)
      {
        StateHistory history;
        StateHistory current = ActivitySession.GetActivityStateHistory(id, out history);
        // The comparison is strict, so an activity starting exactly at the filter time is
        // excluded.
        if (current.StartDate > StartDateTimeBox.Value)
        {
          count++;
          // The count gives rows a running number such as "1.", joined to the name with a
          // non-breaking space so the number does not wrap away from the name.
          GanttChartRow row = chart.AddNewRow(count + ".\u00A0" + current.Name);
          ProcessStateHistory(row, current);
        }
      }

      // The chart is attached only when at least one activity passed the filter.
      if (count > 0)
      {
        DiagramPlaceHolder.Controls.Add(chart);
      }
      else
      {
        Utils.WriteLnText(DiagramPlaceHolder, "Не найдено ни одного техпроцесса, удовлетворяющего заданным критериям.");
      }

      // The legend is added in both cases, after the chart or after the message.
      CreateLegend();
    }

    /// <summary>
    /// Adds a three-cell row: a 30-pixel swatch styled with the interval's opacity plus the given
    /// attribute, a separator, and the label.
    /// </summary>
    private void RenderLegendRow(Table table, string name, string styleAttrName, string styleAttrValue)
    {
      TableRow row = ActivityUtils.AddRow(table, 3);
      TableCell cell = row.Cells[0];
      cell.Style.Add("border", "1px solid black");
      cell.Style.Add("filter", "progid:DXImageTransform.Microsoft.Alpha(opacity=50)");
      cell.Style.Add(styleAttrName, styleAttrValue);
      cell.Width = Unit.Pixel(30);
      row.Cells[1].Text = " -- ";
      row.Cells[2].Text = name;
    }

    private void CreateLegend()
    {
      Table table = new Table();
      DiagramPlaceHolder.Controls.Add(table);
      table.CellSpacing = 5;
      // These four rows mirror the four style cases in ProcessStateHistory and must be changed
      // together with them.
      RenderLegendRow(table, "завершённые", "background-color", "rgb(0, 128, 192)"); 
      RenderLegendRow(table, "завершённые, просроченные", "background-color", "red"); 
      RenderLegendRow(table, "активные", "background", "url('bg_current.gif')"); 
      RenderLegendRow(table, "активные, просроченные", "background", "url('bg_expired.gif')"); 
    }

    /// <summary>
    /// Building the diagram in PreRender means it runs after the filter controls have been
    /// recreated in Load.
    /// </summary>
    private void Stat_PreRender(object sender, EventArgs e)
    {
      CreateDiagram();
    }
  }
}
