/*
 * Shows which root process states refer to the data object named by the "class" and "id" query
 * parameters. Page_Load loads that object and writes a link to its data form. It then scans every
 * state whose parent field is null for a data-object property that points at the object. With no
 * match it prints a notice, with exactly one it redirects to that state's history page, and with
 * several it renders a details table and a history link for each.
 */
using System;
using System.Collections;
using System.Web.UI.WebControls;
using Sydaza.ObnoDex.Activity;
using Sydaza.ObnoDex.Runtime;
using Sydaza.ObnoDex.Web;

namespace ActivityWebApp
{
	public class DataObjectActivitiesWebForm : WebPage
	{
        protected System.Web.UI.WebControls.PlaceHolder PlaceHolder1;
        private DataObject Object;

        /// <summary>
        /// Wires Page_Load to the Load event before the base initialization runs.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            InitializeComponent();
            base.OnInit(e);
        }

        private void InitializeComponent()
        {
            this.Load += new System.EventHandler(this.Page_Load);

        }

        private void Page_Load(object sender, EventArgs e)
        {
            StateMetadata meta = new StateMetadata(Session.Application.Metadata);
            string className = Request.QueryString.Get("class");
            DataId objId = new DataId(Request.QueryString.Get("id"));
            // The indexers pick the storage by class name and then the object by id; the same
            // class name and id are matched against state properties below.
            Object = Session[className][objId];
            Utils.WriteLnText(PlaceHolder1, "Объект:");
            HyperLink link1 = new HyperLink();
            link1.Text = Object.GetView("default");
            link1.NavigateUrl =
                string.Format("/{0}/obnodex/object_data_form.asp?class={1}&id={2}",
                              Session.Application.Settings.Url, className, objId);
            PlaceHolder1.Controls.Add(link1);
            Utils.WriteLnText(PlaceHolder1, "<br>");
            // Only top-level states are fetched: the filter keeps rows whose parent field is NULL,
            // so nested substates are never listed here.
            DataObjectList list = Session[meta.StateClass].Query(
                "<query-all-properties/>", string.Format("[{0}] IS NULL", meta.ParentProperty.DataField));
            ArrayList stateList = new ArrayList();
            foreach (DataObject obj in list)
            {
                StateHistory state = new StateHistory(obj);
                foreach (StateHistoryProperty prop in state.Properties)
                    if (prop is StateHistoryDataObjectProperty)
                    {
                        StateHistoryDataObjectProperty objProperty = (StateHistoryDataObjectProperty) prop;
                        // The break stops after the first matching property, so a state that
                        // refers to the object through several properties is still added only
                        // once.
                        if (objProperty.ClassName == className && objProperty.ObjectId == objId)
                        {
                            stateList.Add(state);
                            break;
                        }
                    }
            }
            if (stateList.Count == 0)
            {
                Utils.WriteLnText(PlaceHolder1, "С данным объектом не связано ни одного техпроцесса.");
                return;
            }
            // A single process needs no list, so the user goes straight to its history; the return
            // keeps any more output from being written.
            if (stateList.Count == 1)
            {
                Response.Redirect("ActivityHistory.aspx?id=" + ((StateHistory) stateList[0]).StateId);
                return;
            }
            Utils.WriteLnText(PlaceHolder1, "Процессы:");
            for (int a = 0; a < stateList.Count; a++)
            {
                StateHistory state = (StateHistory) stateList[a];
                Table table = ActivityUtils.CreateActivityHistoryDetailsTable(state, Session);
                PlaceHolder1.Controls.Add(table);
                HyperLink link = new HyperLink();
                PlaceHolder1.Controls.Add(link);
                link.Text = "Показать историю";
                link.NavigateUrl = "ActivityHistory.aspx?id=" + state.StateId;
                Utils.WriteLnText(PlaceHolder1, "<hr size='1' color='black'>");
            }
        }
	}
}
