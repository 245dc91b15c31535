/*
 * Renders the history page for one activity state. Page_Load reads the "id" and "force" query
 * values and loads the selected state's history together with its top-level history, and later
 * methods rely on those fields. CreateHeader shows the top history's name and a link to the main
 * page. CreateTreeView builds the state tree through mutual recursion between ProcessStateHistory
 * and ProcessNext, and ReCreateDetails fills the side pane with history details and the selected
 * state's execution stages.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Collections;
using System.Runtime.Serialization.Formatters.Soap;

using Sydaza.ObnoDex.Runtime;
using Sydaza.ObnoDex.Web;
using Sydaza.ObnoDex.Activity;

namespace ActivityWebApp
{
	/// <summary>
	/// Страница истории состояний производственной деятельности.
	/// </summary>
	public class ActivityHistoryWebForm : Sydaza.ObnoDex.Web.WebPage
	{
		private DataId FSelectedStateId;
		private StateHistory FTopStateHistory;
		private StateHistory FSelectedStateHistory;
		private TableCell HeaderCell;
		private TableCell HistoryStatesCell;
        private TableCell DetailsCell;
        private bool FForceRedirectToActiveState = false;
        private ActivitySession FActivitySession;

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
			this.Load += new System.EventHandler(Page_Load);
		}

        protected override void OnInit(EventArgs e)
        {
            InitializeComponent();
            base.OnInit(e);
        }
        
		public ActivitySession ActivitySession
		{
			get 
			{
				// Created on first access and reused for the rest of the request.
				if (FActivitySession == null) FActivitySession = new ActivitySession(Session); 
				return FActivitySession;
			}
		}

        protected Table MainTable;

        /// <summary>
        /// Строит страницу истории для состояния, указанного в запросе.
        /// </summary>
        private void Page_Load(object sender, System.EventArgs e)
        {
			// Expects MainTable to have a header in row 0 and two cells in row 1, with the tree on
			// the left and details on the right.
			HeaderCell = MainTable.Rows[0].Cells[0];
			HistoryStatesCell = MainTable.Rows[1].Cells[0];
			DetailsCell = MainTable.Rows[1].Cells[1];

            // Only the exact value "true" turns on the redirect to an active state. A missing or
            // different value leaves it off.
            FForceRedirectToActiveState = Request.QueryString.Get("force") == "true";

			FSelectedStateId = new DataId(Request.QueryString.Get("id"));
			// Returns the history of the selected state and fills FTopStateHistory through the out
			// parameter. Both are read by every Create method that follows.
			FSelectedStateHistory = ActivitySession.GetActivityStateHistory(FSelectedStateId, out FTopStateHistory);
			CreateControls();
        }

		private void CreateControls()
		{
			CreateHeader();
			CreateTreeView();
		}

		private void CreateHeader()
		{
			HeaderCell.Controls.Clear();
			HeaderCell.CssClass = "infoPanel";

			Table table = ActivityUtils.CreateTable(1, 2);
            table.Width = new Unit(100, UnitType.Percentage);
			table.Style.Add("font-weight", "bold");

			HeaderCell.Controls.Add(table);

			table.Rows[0].Cells[0].Text = FTopStateHistory.Name;

			TableCell cell = table.Rows[0].Cells[1];
			cell.HorizontalAlign = HorizontalAlign.Right;
			cell.Controls.Add(ActivityUtils.CreateToMainPageLink());
		}

		private void CreateTreeView()
		{
			HistoryStatesCell.Controls.Clear();
			HistoryStatesCell.CssClass = "infoPanel";
			DetailsCell.CssClass = "infoPanel";

			Table table = ActivityUtils.CreateTable(1, 1);
			HistoryStatesCell.Controls.Add(table);
			ProcessStateHistory(table.Rows[0].Cells[0], FTopStateHistory);

            ReCreateDetails();
        }

        private void ReCreateDetails()
        {
			DetailsCell.Controls.Clear();
			DetailsCell.Controls.Add(ActivityUtils.CreateActivityHistoryDetailsTable(FTopStateHistory, Session));
			DetailsCell.Controls.Add(new LiteralControl("<br>"));
			// When the selected history is the same object as the top history, its details table
			// is shown only once.
			if (FTopStateHistory != FSelectedStateHistory) 
			{
				DetailsCell.Controls.Add(ActivityUtils.CreateActivityHistoryDetailsTable(FSelectedStateHistory, Session));
				DetailsCell.Controls.Add(new LiteralControl("<br>"));
			}
			DetailsCell.Controls.Add(new LiteralControl("<hr size='1' color='black'>"));
			StateMetadata metadata = new StateMetadata(Session.Application.Metadata);
			// Looks up the selected state's metadata object by its StateId so that its
			// execution-stage children can be listed.
			DataObject metaState = Session[metadata.StateClass][FSelectedStateHistory.StateId];
			Table table = ActivityUtils.CreateExecutionStagesTable(ExecutionStage.GetExecutionStages(metaState.GetChilds(metadata.ExecutionStagesChildRef)));
			DetailsCell.Controls.Add(table);
        }

        private void ProcessNext(TableCell cell, ArrayList states) 
        {
			// A single successor is drawn in the same cell. Several successors get side-by-side
			// columns, each with its own 1x1 table, so the later steps of each branch are added as
			// rows under that branch.
			if (states.Count == 1) 
				ProcessStateHistory(cell, (StateHistory)states[0]);
			else 
			{
				Table table = ActivityUtils.CreateTable(1, states.Count);
				cell.Controls.Add(table);
				for (int i = 0; i < states.Count; i++) 
				{
					StateHistory stateHistory = (StateHistory)states[i];

					Table internalTable = ActivityUtils.CreateTable(1, 1);
					table.Rows[0].Cells[i].Controls.Add(internalTable);
					table.Rows[0].Cells[i].VerticalAlign = VerticalAlign.Top;
					ProcessStateHistory(internalTable.Rows[0].Cells[0], stateHistory);
				}
			}
        }

		private void ProcessStateHistory(TableCell cell, StateHistory stateHistory) 
		{
			cell.HorizontalAlign = HorizontalAlign.Left;
			cell.Wrap = false;

			// A history with no Start children is a leaf and is drawn as one text line. Otherwise
			// it is a composite, drawn as a captioned table with its children below.
			if (stateHistory.Start.Count == 0) 
			{
				Utils.WriteText(cell, stateHistory.StartDate.ToShortDateString() + " ");
				cell.CssClass = "historyItem";
				Utils.WriteText(cell, "[");
				// The selected state is shown as a styled label instead of a link back to the same
				// page.
				if (stateHistory.StateId == FSelectedStateId) 
				{
					Label label = new Label();
                    label.Text = stateHistory.Name;
					label.CssClass = "selectedStateHistory";
					cell.Controls.Add(label);
				}
				else 
				{
					HyperLink link = new HyperLink();
					link.Text = stateHistory.Name;
					link.NavigateUrl = "ActivityHistory.aspx?id=" + stateHistory.StateId;
					cell.Controls.Add(link);
				}
				Utils.WriteText(cell, "]");
                if (stateHistory.NeverExpired)
                    Utils.WriteText(cell, "&nbsp;" + stateHistory.TimeSpent.Days);
                else 
				{
					string color = stateHistory.Expired ? "red" : "";
					// For example, 5 days spent against a 3-day timeout with Expired set renders
					// "5" in red followed by "(3)".
					Utils.WriteText(cell, String.Format("&nbsp;<font color='{2}'>{0}</font>({1})", stateHistory.TimeSpent.Days, stateHistory.TimeOut.Days, color));
                }

                if (stateHistory.IsActive)
                {
                    ActivityState state = ActivitySession.Get(stateHistory.StateId);
                    if (ActivitySession.StateTypeRolesIntersectsWithCurrentUserRoles(state.GetType()))
                    {
                        if (FForceRedirectToActiveState)
                        {
                            // Response.Redirect(string) ends the response, so the hyperlink below
                            // is only added when no redirect happens.
                            Response.Redirect("EmployeeActivity.aspx?id=" + state.Id);
                        }
                        Utils.WriteText(cell, "&nbsp;");
                        cell.Controls.Add(ActivityUtils.CreateToEmployeeActivityHyperlink(state.Id));
                    }
                }

			}
			else 
			{
				Table table = ActivityUtils.CreateTable(2, 1);
				table.CssClass = "compositeStateHistory";

				TableCell captionCell = table.Rows[0].Cells[0];
				captionCell.Text = stateHistory.Name;
				captionCell.CssClass = "historyCaption";
				
				cell.Controls.Add(table);

				ProcessNext(table.Rows[1].Cells[0], stateHistory.Start);
			}

			// Successors are placed below the current entry. cell.Parent is the row, and its
			// Parent is the enclosing Table, which gets a new row for them.
			if (stateHistory.Next.Count == 0) return;

			Table parentTable = (Table)cell.Parent.Parent;
			TableRow nextRow = new TableRow();
			parentTable.Rows.Add(nextRow);
			TableCell nextCell = new TableCell();
			nextRow.Cells.Add(nextCell);

			ProcessNext(nextCell, stateHistory.Next);
		}

	}
}
