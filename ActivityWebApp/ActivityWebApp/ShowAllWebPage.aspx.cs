/*
 * Builds a page that lists every top-level activity in a one-column bordered table, with one row
 * per activity showing its caption, its view and a link to its history page. Activity data is read
 * through an ActivitySession that is created on first use around the ASP.NET session. The controls
 * are rebuilt on every Load. An activity that fails to load does not stop the listing: failures
 * are grouped by exception message and appended as red rows after all activity rows.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Web.UI.WebControls;
using Sydaza.ObnoDex.Runtime;
using Sydaza.ObnoDex.Activity;
using Sydaza.ObnoDex.Web;

namespace ActivityWebApp
{
  public class ShowAllWebPage : WebPage
  {
    private void Page_Load(object sender, System.EventArgs e)
    {
      CreateControls();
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
    }
    #endregion

    /// <summary>
    /// Created on first access by the property below, so each page instance builds at most one
    /// session wrapper.
    /// </summary>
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

    private void CreateControls()
    {
      Hashtable errors = new Hashtable();
      // The single starting row becomes the header, and activity rows are appended below it.
      Table table = ActivityUtils.CreateTable(1,1);
      Controls.Add(table);

      Utils.WriteText(table.Rows[0].Cells[0], "<b>Техпроцессы</b>");
      table.CellPadding = 5;
      table.BorderColor = System.Drawing.Color.Black;
      table.GridLines = GridLines.Both;
      table.Width = Unit.Percentage(100);
      foreach(DataId id in ActivitySession.GetAllTopActivitiesIds())
      {
        // Each id is handled in its own try block, so a failure only skips that activity's row.
        try
        {
          ActivityState state = ActivitySession.Get(id);
          TableRow row = ActivityUtils.AddRow(table, 1);
          string histLink = String.Format("<a href='ActivityHistory.aspx?id={0}'>[История]</a>", id);
          Utils.WriteText(row.Cells[0], state.FullCaption + "<br>" + state.GetView() + "&nbsp;" + histLink);
        }
        catch (Exception E)
        {
          // Counts failures by message text. For example, three activities failing with the same
          // message produce one red row reading "message [3]".
          if (errors.ContainsKey(E.Message))
            errors[E.Message] = (int)errors[E.Message] + 1;
          else
            errors[E.Message] = 1;
        }
      }

      // Hashtable key order is unspecified, so the error rows may appear in any order.
      foreach(string error in errors.Keys)
      {
        TableRow row = ActivityUtils.AddRow(table, 1);
        row.ForeColor = System.Drawing.Color.Red;
        Utils.WriteText(row.Cells[0], String.Format("<b>{0} [{1}]</b>", error, errors[error]));
      }
    }
  }
}
