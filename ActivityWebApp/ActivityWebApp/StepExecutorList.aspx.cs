using System;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Sydaza.ObnoDex.Runtime;
using Sydaza.ObnoDex.Activity;
using Sydaza.ObnoDex.Web;


namespace ActivityWebApp
{
  public class StepExecutorList : WebPage
  {
    private DataId FSelectedStateId;
    protected System.Web.UI.WebControls.Table MainTable;
    
    private void Page_Load(object sender, System.EventArgs e)
    {
      // The id comes from the "stepid" query parameter. QueryString.Get returns null when that
      // parameter is absent.
      FSelectedStateId = new DataId(Request.QueryString.Get("stepid"));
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

    private ActivitySession FActivitySession;
    public ActivitySession ActivitySession 
    {
      get
      {
        // Created lazily, once per page instance.
        if (FActivitySession == null)
          FActivitySession = new ActivitySession(Session);
        return FActivitySession;
      }
    }

    private void CreateControls()
    {
      // MainTable is declared in the page markup and must already have a first row with a cell.
      // Otherwise the index throws.
      Utils.WriteText(MainTable.Rows[0].Cells[0], "test passed " + FSelectedStateId);
    }
  }
}
