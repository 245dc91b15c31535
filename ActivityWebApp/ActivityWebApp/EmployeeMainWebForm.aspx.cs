/*
 * Builds an employee's start page from the current activity session. It shows links that start new
 * activity types, and tables of the activities the user is executing and those not yet assigned,
 * filtered by a category from the query string. Page_Load reads the filter, then rebuilds the
 * start panel and the activity panel. The activity panel also fills a category bar whose counts
 * are gathered while its tables are built. The session wrapper is created on first use and
 * committed when the page unloads.
 */
using System;
using System.Collections;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Sydaza.ObnoDex.Activity;
using Sydaza.ObnoDex.Runtime;

namespace ActivityWebApp
{
	/// <summary>
	/// Summary description for EmployeeMainWebForm.
	/// </summary>
	public class EmployeeMainWebForm : Sydaza.ObnoDex.Web.WebPage
	{
		#region Web Form Designer generated code
		protected PlaceHolder SearchPlaceHolder;
		protected PlaceHolder NewPlaceHolder;
		protected PlaceHolder ActivityPlaceHolder;
		protected PlaceHolder CategoryPlaceHolder;
		protected override void OnUnload(EventArgs e)
		{
			// Commits only if something on this page read the ActivitySession property, since that
			// is what creates the instance.
			if (FActivitySession != null)
				FActivitySession.Commit();
			base.OnUnload(e);
		}

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);
		}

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
			this.PreRender += new System.EventHandler(this.EmployeeMainWebForm_PreRender);
		}
		#endregion

		/// <summary>
		/// Wraps the ASP.NET session on first use and caches it, so every handler in one request
		/// works on the same instance that OnUnload commits.
		/// </summary>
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
		/// Handles a click on a start link built in ReCreateNewPanel: the sender carries the
		/// activity type, which is created through its parameterless constructor.
		/// </summary>
		private void newActivityLabelClick(object sender, EventArgs args)
		{
			ActivityLinkButton link = (ActivityLinkButton)sender;

			ActivityState newState = (ActivityState)Activator.CreateInstance(link.ActivityType);
			ActivitySession.AddNew(newState);

			// Looks for an active sub-state of the new state that one of the current actor's roles
			// can take; if one exists it is assigned to the actor and the browser goes straight to
			// its page.
			ActivityState suitable = ActivityUtils.FindSuitableActiveSubState(newState, null, ActivitySession.CurrentActorRoleNames);
			if (suitable != null)
			{
				suitable.AssignExecutor(ActivitySession.CurrentActor);
				// Response.Redirect ends the request here, so the rebuild below runs only when no
				// suitable sub-state was found.
				Response.Redirect("EmployeeActivity.aspx?id=" + suitable.Id);
			}
			// Rebuilds the activity tables so the newly added state appears in this same response.
			ReCreateExisitingPanel();
		}

		/// <summary>
		/// Renders one captioned table of states into placeholder and counts each state into
		/// categories by name. Counting happens before the filter, so the category bar counts
		/// hidden states as well. The categories table must already hold the empty key.
		/// </summary>
		private void AddStateControls(
			Control placeholder, string caption, ActivityState[] states, string cssClassName,
			Hashtable categories)
		{
			if (states.Length == 0)
				return;

			Table t = ActivityUtils.CreateTable(1, 1);
			t.CssClass = cssClassName;
			t.BorderColor = System.Drawing.Color.Black;
			t.GridLines = GridLines.Both;

			Label caption_label = new Label();
			caption_label.CssClass = "ActivitiesTableHeader";
			caption_label.Text = caption;
			t.Rows[0].Cells[0].Controls.Add(caption_label);

			int displayed_count=0;

			foreach (ActivityState state in states)
			{
				string[] sts_categories = state.GetCategories();
				// A state with no categories counts under the empty key, and one with several
				// counts once under each; categories {A, B} raise both A and B by one.
				if (sts_categories.Length==0) 
					categories[""] = (int)categories[""] + 1;
				else
					foreach (string category in sts_categories)
					{
						if (categories.ContainsKey(category)) 
							categories[category] = (int)categories[category] + 1;
						else
							categories.Add(category, 1);
					}

				if (!state.HasCategory(FCategoryFilter))
					continue;

				displayed_count++;

				TableRow tr = new TableRow();
				t.Rows.Add(tr);
				TableCell td = new TableCell();
				// Overdue states, with an expiration date set (not MinValue) that has already
				// passed, are shown in red.
				if (state.ExpirationDate!=DateTime.MinValue && DateTime.Now>state.ExpirationDate)
					td.ForeColor=System.Drawing.Color.Red;
				tr.Cells.Add(td);

				Utils.WriteText(td, String.Format("<b>{0}&nbsp;&nbsp;{1}</b>", state.StartDate.ToShortDateString(), state.FullCaption));
				Utils.WriteText(td, "&nbsp;&nbsp;");
				td.Controls.Add(ActivityUtils.CreateToEmployeeActivityHyperlink(state.Id));

				// Below the bold date, caption and link come the view of the top-level state and
				// then the state's own view, each on its own line.
				Utils.WriteLnText(td, "");
				Utils.WriteLnText(td, state.GetTop().GetView());
				Utils.WriteText(td, state.GetView());
			}

			// The table is attached only when at least one state passed the filter, so a caption
			// with no rows never appears.
			if (displayed_count!=0)
			{
				placeholder.Controls.Add(t);
			}
		}

		/// <summary>
		/// Clears and rebuilds both the activity tables and the category bar; it runs from
		/// Page_Load and again after a new activity is started.
		/// </summary>
		private void ReCreateExisitingPanel()
		{
			ActivityPlaceHolder.Controls.Clear();
			CategoryPlaceHolder.Controls.Clear();

			ActivityState[] unassigned, executing;
			ActivitySession.GetCurrentUserActivities(out unassigned, out executing);

			Hashtable categories = new Hashtable();
			// The empty key is seeded at zero because AddStateControls increments it by casting
			// the existing value, which must be present.
			categories.Add("", 0);

			Table t = ActivityUtils.CreateTable(2, 1);
			t.CssClass = "mainPlaceholder";
			ActivityPlaceHolder.Controls.Add(t);
			// Both lists share one categories table, so each count is the sum over executing and
			// unassigned states.
			AddStateControls(t.Rows[0].Cells[0], "Выполняемые", executing, "CurrentActivities", categories);
			AddStateControls(t.Rows[1].Cells[0], "Поступившие", unassigned, "OtherActivities", categories);

			// The uncategorised link comes first with no separator; the other categories follow in
			// hashtable order, each preceded by a separator.
			RenderCategory(categories, "");
			foreach (string category in categories.Keys)
				if (category!="")
					RenderCategory(categories, category);
		}

		private void RenderCategory(Hashtable categories, string categoryName)
		{
			if (categoryName!="")
			{
				Utils.WriteText(CategoryPlaceHolder, "&nbsp;|&nbsp;");
			}

			int count = (int)categories[categoryName];
			HyperLink link = new HyperLink();
			link.Text = String.Format("{0} - {1}", categoryName==""?"Основные задачи":categoryName, count);
			link.NavigateUrl = "EmployeeMain.aspx?category=" + HttpUtility.UrlEncode(categoryName);
			// The selected category is shown bold with an empty NavigateUrl, so it is marked as
			// current instead of linking to itself.
			if (categoryName==FCategoryFilter)
			{
				link.NavigateUrl="";
				link.Font.Bold=true;
			}
			CategoryPlaceHolder.Controls.Add(link);
		}

		/// <summary>
		/// Link button that remembers which activity type it starts. The type name as ID keeps the
		/// control's ID the same on each rebuild, so a postback can find the clicked button.
		/// </summary>
		private class ActivityLinkButton : LinkButton
		{
			public Type ActivityType;
			public ActivityLinkButton(Type activityType)
			{
				ID = activityType.Name;
				ActivityType = activityType;
				Text = ActivityUtils.IdentifierToStringWithSpaces(activityType.Name);
			}
		}

		/// <summary>
		/// Rebuilds the start panel with one link per activity type the current user may start, and
		/// leaves it empty when there are none.
		/// </summary>
		private void ReCreateNewPanel()
		{
			NewPlaceHolder.Controls.Clear();

			Type[] types = ActivitySession.GetCurrentUserNewStateTypes();
			if (types.Length == 0)
				return;

			Label caption = new Label();
			caption.Text = "Начать";
			caption.CssClass = "ActivitiesTableHeader";
			NewPlaceHolder.Controls.Add(caption);
			NewPlaceHolder.Controls.Add(new LiteralControl("<br>"));

			Table t = ActivityUtils.CreateTable(types.Length, 1);
			NewPlaceHolder.Controls.Add(t);
			t.CellPadding = 5;

			for (int i = 0; i < types.Length; i++)
			{
				Type type = types[i];
				ActivityLinkButton link = new ActivityLinkButton(type);
				// The panel is rebuilt in Page_Load, before postback events fire, so the handler
				// is attached in time for the click to reach newActivityLabelClick.
				link.Click += new EventHandler(this.newActivityLabelClick);
				link.Font.Size = FontUnit.Point(10);
				t.Rows[i].Cells[0].Controls.Add(link);
			}

			NewPlaceHolder.Controls.Add(new LiteralControl("<hr size='1' color='black'>"));
		}
		
		/// <summary>
		/// Category from the query string; an empty value selects the uncategorised link in
		/// RenderCategory.
		/// </summary>
		private string FCategoryFilter="";

		private void Page_Load(object sender, System.EventArgs e)
		{
			// A user without an actor record gets only a message naming their account, and no
			// panels are built.
			if (ActivitySession.CurrentActor==null)
			{
				Utils.WriteLnText(NewPlaceHolder, String.Format("Пользователь '{0}' не зарегистрирован в системе.", ActivitySession.DataSession.CurrentUser.Account));
			}
			else
			{
				FCategoryFilter = Request.QueryString["category"];
				// A missing parameter becomes empty, so comparisons with category names never meet
				// null.
				FCategoryFilter = FCategoryFilter==null ? "" : FCategoryFilter;

				ReCreateNewPanel();
				ReCreateExisitingPanel();
			}
		}

		/// <summary>
		/// Builds a search box and button into SearchPlaceHolder; the typed text is read in
		/// EmployeeMainWebForm_PreRender.
		/// </summary>
		private void ReCreateSearchPanel()
		{
			PlaceHolder p = SearchPlaceHolder;
			p.Controls.Clear();

			p.Controls.Add(new LiteralControl("<hr size='1' color='black'>"));

			Label caption = new Label();
			caption.Text = "Поиск";
			caption.CssClass = "ActivitiesTableHeader";
			p.Controls.Add(caption);
			Utils.WriteLnText(p);

			this.SearchTextBox = new TextBox();
			this.SearchTextBox.ID="SearchTextButton";
			this.SearchTextBox.Width=Unit.Pixel(300);

			Button button = new Button();
			button.ID = "SearchButton";
			button.Text = "Искать";

			Table t = ActivityUtils.CreateTable(1,2);
			p.Controls.Add(t);
			t.CellPadding = 5;
			t.Rows[0].Cells[0].Controls.Add(this.SearchTextBox);
			t.Rows[0].Cells[1].Controls.Add(button);
		}

		protected TextBox SearchTextBox;
		/// <summary>
		/// When the search box exists and holds text, the user is sent to the search page with the
		/// URL-encoded text instead of this page rendering.
		/// </summary>
		private void EmployeeMainWebForm_PreRender(object sender, EventArgs e)
		{
			if (SearchTextBox==null || Sydaza.Utils.StrUtils.IsNullOrEmpty(SearchTextBox.Text))
				return;

			Response.Redirect("search.aspx?search=" + HttpUtility.UrlEncode(SearchTextBox.Text));
		}

		public EmployeeMainWebForm()
		{
		}

		private ActivitySession FActivitySession = null;
	}
}
