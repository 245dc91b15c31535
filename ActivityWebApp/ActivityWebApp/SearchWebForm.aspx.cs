/*
 * Shows the results of a text search over activity states. Page_Load takes the search text from
 * the query string and queries the storage of the metadata's state class for objects whose search
 * index field contains it. For each match it renders a details table and a history link; with no
 * matches it writes a message instead.
 */
using System;
using System.Collections;
using System.Web.UI;
using System.Web.UI.WebControls;
using Sydaza.ObnoDex.Activity;
using Sydaza.ObnoDex.Runtime;
using Sydaza.ObnoDex.Web;

namespace ActivityWebApp
{
	/// <summary>
	/// Summary description for SearchWebForm.
	/// </summary>
	public class SearchWebForm : WebPage
	{
		#region Web Form Designer generated code
		protected System.Web.UI.WebControls.PlaceHolder PlaceHolder1;

	
		protected override void OnInit(EventArgs e)
		{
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

		private void Page_Load(object sender, System.EventArgs e)
		{
			StateMetadata md = new StateMetadata(Session.Application.Metadata);
			string search = Request.QueryString.Get("search");
			// The storage is chosen by the state class named in the metadata, so only that class
			// is searched.
			DataStorage ds = Session[md.StateClass];
			// The text is passed as a query parameter and wrapped in percent signs by the filter,
			// so it matches anywhere in the index field; it is lowered before matching.
			DataObjectList states = ds.Query("<query-all-properties/>",
				String.Format("[{0}] like '%' + ? + '%'", md.SearchIndexProperty.DataField), search.ToLower());
			ArrayList histories = new ArrayList();
			foreach (DataObject state in states)
			{
				StateHistory history = new StateHistory(state);
				histories.Add(history);
			}

			if (histories.Count==0)
			{
				// The search text is HTML-encoded because it comes straight from the URL.
				Utils.WriteLnText(PlaceHolder1, String.Format("По запросу '{0}' не найдено ни одного техпроцесса.", System.Web.HttpUtility.HtmlEncode(search)));
			}
			else
			{
				for (int i=0; i<histories.Count; i++)
				{
					StateHistory history = (StateHistory)histories[i];
					Table t = ActivityUtils.CreateActivityHistoryDetailsTable(history, Session);
					PlaceHolder1.Controls.Add(t);

					HyperLink link = new HyperLink();
					PlaceHolder1.Controls.Add(link);
					link.Text = "Показать историю";
					link.NavigateUrl = "ActivityHistory.aspx?id=" + history.StateId;

					Utils.WriteLnText(PlaceHolder1, "<hr size='1' color='black'>");
				}
			}
		}

		public SearchWebForm()
		{
		}
	}
}
