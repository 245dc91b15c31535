/*
 * Shows one activity state, chosen by the "id" query value, as a form with editors, read-only
 * info, actions, a transfer list and a history tree. Page_Load resolves the state and calls
 * ReCreateControls, which clears MainTable's cells and builds every section again; postback
 * handlers call it a second time after changing the state. Editors are tied to state members
 * through FBinders, and handlers copy posted values back through EditorsToFields before committing
 * or invoking anything. When a transfer or action fails, the session is rolled back, the state
 * reloaded and the message written into FErrorsCell. Pending work is committed in OnUnload.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Web;
using System.Web.SessionState;
using System.Security;
using System.Security.Permissions;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace ActivityWebApp
{
  using Sydaza.ObnoDex.Runtime;
  using Sydaza.ObnoDex.Activity;
  using Sydaza.ObnoDex.Web;
  
	public class EmployeeActivityWebForm : WebPage
	{
    #region Init/Page methods
    
    /// <summary>
    /// Loaded in Page_Load and replaced with a fresh copy from the session after a rollback in the
    /// transfer and action handlers.
    /// </summary>
    private ActivityState FState;
    /// <summary>
    /// Parsed from the "id" query value. It is kept so the state can be reloaded after a rollback,
    /// and so the history tree can mark the current entry.
    /// </summary>
    private DataId FStateId;

    /// <summary>
    /// Second cell of the row under the header, reassigned on every rebuild. RenderException writes
    /// into it, so it has to be called after ReCreateControls.
    /// </summary>
    private TableCell FErrorsCell;

    /// <summary>
    /// These five panels are recreated by CreateAndAssignPlaceholders on every rebuild; controls
    /// added to older instances are discarded.
    /// </summary>
    private Panel FCaptionPanel;
    private Panel FUserNamePanel;
    private Panel FDetailsPanel;
    private Panel FInfoPanel;
    private Panel FHistoryPanel;

    /// <summary>
    /// Created only in the executor branch, through CreateTransferControls. transferButton_Click
    /// reads its SelectedValue, which holds a user Id string.
    /// </summary>
    private DropDownList UserList;
    
    /// <summary>
    /// Holds one binder per UiEdit member, in the same order as the "f" + index control IDs.
    /// </summary>
    private EditorBinder[] FBinders;

    /// <summary>
    /// Comes from the markup. The code needs row 0 cell 0, row 1 cell 0, and row 2 cells 0 and 1 to
    /// exist.
    /// </summary>
    protected Table MainTable;
    
    protected override void OnInit(EventArgs e)
    {
      InitializeComponent();
      base.OnInit(e);
    }

    private void InitializeComponent()
    {
      this.Load += new System.EventHandler(this.Page_Load);
    }
    
    /// <summary>
    /// Commits only if the lazy ActivitySession getter was used during this request, so pending
    /// edits from Save or Assign are persisted here.
    /// </summary>
    protected override void OnUnload(EventArgs e)
    {
      if (FActivitySession != null) 
      {
        FActivitySession.Commit();
      }
      
      base.OnUnload(e);
    }
    
    private ActivitySession FActivitySession;
    
    /// <summary>
    /// Creates the wrapper over the ASP.NET Session on first access and reuses it for the rest of
    /// the request.
    /// </summary>
    public ActivitySession ActivitySession
    {
      get
      {
        if (FActivitySession == null)
          FActivitySession = new ActivitySession(this.Session);

        return FActivitySession;
      }
    }
    
    /// <summary>
    /// Dynamic controls are built here, before postback events fire, so buttons and links with the
    /// same IDs exist again and their Click handlers can run.
    /// </summary>
    private void Page_Load(object sender, EventArgs e)
    {
      FStateId = new DataId(Request.QueryString.Get("id"));
      
      try
      {
        FState = ActivitySession.Get(FStateId);
      }
      catch(ActivityException.StateNotFound)
      {
        // Response.Redirect(string) ends the response by default, so ReCreateControls is not
        // reached for a missing state.
        Response.Redirect("EmployeeMain.aspx");
      }
            
      ReCreateControls();
    }

    #endregion Init/Page methods
    
    #region Page creation
    
    /// <summary>
    /// Placeholders must be created first, because the later steps add controls to the panels and
    /// the errors cell assigned there. Handlers call this again so the page shows the state after
    /// their change.
    /// </summary>
    private void ReCreateControls()
    {
      CreateAndAssignPlaceholders();
      
      FUserNamePanel.Controls.Add(ActivityUtils.CreateToMainPageLink());
      Utils.WriteText(FCaptionPanel, ActivitySession.CurrentActor["Name"].ToString());

      CreateStateControls();

      CreateHistory();
      
      RegisterScriptBlocks();
    }
    
    /// <summary>
    /// Gives the cell a CSS class and a fresh empty panel, and hands the panel back through the out
    /// parameter so the caller can store it in a field.
    /// </summary>
    private void SetCellPanelAndStyle(TableCell cell, string styleName, out Panel panel)
    {
      panel = new Panel();
      cell.CssClass = styleName;
      cell.Controls.Add(panel);
    }

    /// <summary>
    /// Clears every cell first, so a second call in the same request does not duplicate content. It
    /// then splits the top cell into a caption cell on the left and a right-aligned user cell.
    /// </summary>
    private void CreateAndAssignPlaceholders()
    {
      foreach (TableRow tableRow in MainTable.Rows)
        foreach (TableCell cell in tableRow.Cells)
          cell.Controls.Clear(); 

      Table innerTable = new Table();
      MainTable.Rows[0].Cells[0].Controls.Add(innerTable);
      innerTable.CellPadding = innerTable.CellSpacing = 0;
      innerTable.Width = new Unit(100d, UnitType.Percentage);
      TableRow row = new TableRow();
      innerTable.Rows.Add(row);
      row.Cells.Add(new TableCell());
      row.Cells.Add(new TableCell());
      row.Cells[1].HorizontalAlign = HorizontalAlign.Right;

      SetCellPanelAndStyle(row.Cells[0], "head", out FCaptionPanel);
      SetCellPanelAndStyle(row.Cells[1], "head", out FUserNamePanel);
      SetCellPanelAndStyle(MainTable.Rows[1].Cells[0], "infoPanel", out FInfoPanel);
      SetCellPanelAndStyle(MainTable.Rows[2].Cells[0], "detailsPanel", out FDetailsPanel);
      SetCellPanelAndStyle(MainTable.Rows[2].Cells[1], "historyPanel", out FHistoryPanel);
    }

    #region Page creation formatting

    /// <summary>
    /// Builds a single-row table with one cell per UiInfo member whose value is non-empty. For
    /// example, members valued null, "5" and "x" produce two cells, and only the "5" cell gets
    /// padding-left 0.
    /// </summary>
    private void CreateInfoControls(ActivityState state)
    {
      Table table = ActivityUtils.CreateTable(1, 0);
      int i = 0;
      
      FInfoPanel.Controls.Add(table);

      MemberInfo[] memberInfos = state.GetTypeMembersWithAttribute(typeof(UiInfoAttribute));
      
      foreach (MemberInfo memberInfo in memberInfos)
      {
        object value = ActivityUtils.GetMemberValue(memberInfo, state);
        string valueAsString = "";

        if (value != null)
          valueAsString = value.ToString();

        if (valueAsString == "")
          continue;
        
        i++;
        
        TableCell cell = new TableCell(); 
        cell.CssClass = "infoPanelItem";
        table.Rows[0].Cells.Add(cell);

        if (i == 1)
        {
          //Fixes issue when "off-screen" margin is appeared.
          cell.Style.Add("padding-left", "0");
        }

        // Index [0] throws if the member carries no UiInfoAttribute.
        UiInfoAttribute uia = (UiInfoAttribute)memberInfo.GetCustomAttributes(typeof(UiInfoAttribute), true)[0];

        Table itemTable = ActivityUtils.CreateTable(2, 1); 
        itemTable.Height = new Unit(100d, UnitType.Percentage);
        cell.Controls.Add(itemTable);

        TableCell captionCell = itemTable.Rows[0].Cells[0];
        captionCell.CssClass = "infoCaption";
        Utils.WriteText(captionCell, ActivityUtils.IdentifierToStringWithSpaces(memberInfo.Name));

        TableCell valueCell = itemTable.Rows[1].Cells[0];
        valueCell.CssClass = "infoContent";

        // Html content is inserted unencoded; every other value is HTML-encoded before display.
        if (uia.ContentType == InfoContentType.Html)
          valueCell.Controls.Add(new LiteralControl(valueAsString));
        else
        {
          Label valueLabel = new Label();
          valueLabel.Text = HttpUtility.HtmlEncode(valueAsString);
          valueCell.Controls.Add(valueLabel);
        }
      }
    }
    
    /// <summary>
    /// The left column holds, top to bottom, the role names shared by the state and the current
    /// actor, joined with "::", and the state caption, greyed when isEnabled is false. The right
    /// cell spans both rows and holds the executor link with the executor's name underneath.
    /// </summary>
    private Table CreateStateHeader(bool isEnabled)
    {
      Table table = ActivityUtils.CreateTable(2, 2);
      table.Width = new Unit(100d, UnitType.Percentage);
      TableCell cell;

      cell = table.Rows[0].Cells[0];
      cell.CssClass = "roles";
      string[] roleNames = ActivityUtils.Intersection(FState.GetRoleNames(), ActivitySession.CurrentActorRoleNames);
      Utils.WriteText(cell, String.Join("::", roleNames));

      cell = table.Rows[1].Cells[0];
      cell.Enabled = isEnabled;
      Utils.WriteText(cell, FState.Caption);
      cell.CssClass = "header";

      cell = table.Rows[0].Cells[1];
       
      Table executorTable = ActivityUtils.CreateTable(2, 1);
      cell.Controls.Add(executorTable);
      // A 0% width shrinks the executor column to its content, and the Wrap=false below keeps the
      // name on one line.
      cell.Width = new Unit(0d, UnitType.Percentage);
      cell.VerticalAlign = VerticalAlign.Middle;
      cell.RowSpan = 2;
       
      TableCell executorCell = executorTable.Rows[0].Cells[0];
      HyperLink executorTitleLink = new HyperLink();
      executorTitleLink.NavigateUrl = "#";
      executorTitleLink.Text = "Исполнитель";
      executorCell.Controls.Add(executorTitleLink);
      executorCell.CssClass = "changeExecutor";

      executorCell = executorTable.Rows[1].Cells[0];
      executorCell.Wrap = false;
      executorCell.CssClass = "executor";

      // The name is written only when an executor is assigned; otherwise the executor cell stays
      // empty.
      if (DataObject.Assigned(FState.Executor))
      {
        Utils.WriteText(executorCell, FState.Executor["Name"].ToString());
      }      
      
      return table;
    }
    
    /// <summary>
    /// isEnabled is true only when the current actor is the state's executor. The row order is:
    /// header, errors row, one row per UiEdit member, then either the executor tools or the
    /// take/start controls.
    /// </summary>
    private void CreateStateControls()
    {
      bool isEnabled = DataObject.SameObjects(ActivitySession.CurrentActor, FState.Executor);
      
      Table table = new Table();
      table.Height = new Unit(100d, UnitType.Percentage);
      table.ID = "PropertyEditorsTable";

      FDetailsPanel.Controls.Add(table);

      table.CssClass = "properties";

      TableCellCollection cells = ActivityUtils.AddRow(table, 2).Cells; 
      cells[0].CssClass = "formatter";
      cells[1].CssClass = "value";
      cells[1].Controls.Add(CreateStateHeader(isEnabled));
      
      cells = ActivityUtils.AddRow(table, 2).Cells;
      FErrorsCell = cells[1];

      MemberInfo[] memberInfos = FState.GetTypeMembersWithAttribute(typeof(UiEditAttribute));
      // Only decides whether a Save button is offered; the editors are still disabled for anyone
      // who is not the executor.
      bool isEditable = memberInfos.Length > 0;

      FBinders = new EditorBinder[memberInfos.Length];

      for (int i = 0; i < memberInfos.Length; i++)
      {
        MemberInfo memberInfo = memberInfos[i];
        
        cells = ActivityUtils.AddRow(table, 2).Cells; 
        cells[0].CssClass = "name";
        cells[1].CssClass = "value";

        Label label = new Label();
        label.Text = ActivityUtils.IdentifierToStringWithSpaces(memberInfo.Name);
        label.Enabled = isEnabled;
        cells[0].Controls.Add(label);

        // IDs "f0", "f1", ... depend on member order. They must come out the same on each request
        // so posted values reach the matching control.
        EditorBinder binder = EditorBinder.CreateBinder("f" + i.ToString(), FState, memberInfo, ActivitySession);
        binder.Control.Enabled = isEnabled;
        binder.Control.CssClass = "edit";
        cells[1].Controls.Add(binder.Control);
        FBinders[i] = binder;
        binder.DataToControl();
      }
      
      // Info is read from the state's GetTop() result, not from FState itself.
      CreateInfoControls(FState.GetTop());
      

      if (isEnabled)
      {
        if (isEditable)
        {
          TableCell saveButtonCell = ActivityUtils.AddRow(table, 2).Cells[1];
          saveButtonCell.CssClass = "saveButtonPlaceholder";
          
          Button saveButton = new Button();
          saveButton.ID = "SaveButton";
          saveButton.Text = "Сохранить";
          saveButton.Click += new System.EventHandler(this.saveButton_Click);
          saveButton.CssClass = "button";
          saveButtonCell.Controls.Add(saveButton);
        }
          
        // This cell absorbs the remaining height of the 100%-high table, so the rows after it sit
        // at the bottom.
        ActivityUtils.AddRow(table, 2).Cells[0].Height = new Unit(100d, UnitType.Percentage);
        
        TableCell cell = ActivityUtils.AddRow(table, 2).Cells[1];
        cell.CssClass = "actionsPlaceholder";
        cell.Controls.Add(CreateActionsTable());
        
        ActivityUtils.AddRow(table, 2).Cells[1].Controls.Add(CreateTransferControls());
      }
      else
      {
        // Non-executors whose roles match the state type get "Взять" to take over an assigned
        // state, or "Начать выполнение" to start an unassigned one. Both call
        // assignCurrentExecutor_Click. Everyone else sees a read-only view.
        if (ActivitySession.StateTypeRolesIntersectsWithCurrentUserRoles(FState.GetType()))
        {
          if (DataObject.Assigned(FState.Executor))
          {
            ActivityUtils.AddRow(table, 2).Cells[0].Height = new Unit(100d, UnitType.Percentage);
            ActivityUtils.AddRow(table, 2).Cells[1].Controls.Add(CreateReassignExecutorButton());
          }
          else
          {
            cells = ActivityUtils.AddRow(table, 2).Cells;
            cells[1].CssClass = "action";
            
            Button assignButton = new Button();
            assignButton.Text = "Начать выполнение";
            assignButton.Click += new System.EventHandler(this.assignCurrentExecutor_Click);
            assignButton.CssClass = "button";
            
            cells[1].Controls.Add(assignButton);
            
            ActivityUtils.AddRow(table, 2).Cells[0].Height = new Unit(100d, UnitType.Percentage);
          }
        }
      }

    }

    /// <summary>
    /// Carries the state method name. The ID "action_" + name stays the same across requests, which
    /// lets the recreated link receive its Click.
    /// </summary>
    private class ActionLink : LinkButton
    {

      public string ActionName;
    
      public ActionLink(string caption, string name)
      {
        ActionName = name;
        this.ID = "action_" + ActionName;
        this.Text = caption;
      }
    }
    
    /// <summary>
    /// Lists the state's public instance methods marked with UiMethodAttribute, one row each,
    /// shaped as "Name [»]". If none are marked, an empty table is returned; otherwise the list is
    /// wrapped under a "Далее" header.
    /// </summary>
    private Table CreateActionsTable()
    {
      Table table = ActivityUtils.CreateTable(0, 0);
      int i = 0;
      MethodInfo[] methodInfo  = FState.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public);
      
      foreach (MethodInfo method in methodInfo)
      {
        UiMethodAttribute[] attributes = (UiMethodAttribute[]) method.GetCustomAttributes(typeof(UiMethodAttribute),true);

        if (attributes.Length == 0)
          continue;

        i++;
        
        bool isDefault = false;
        
        foreach(UiMethodAttribute att in attributes)
        {
          if (att.Class == "default")
          {
            isDefault = true;
            break;
          }
        }
        
        Label p = new Label();
        ActionLink link = new ActionLink("\u00BB", method.Name);  
        link.Font.Bold = true;

        // Highlighting applies to methods whose attribute Class is "default" and also to the first
        // marked method found. For example, with Approve listed first and Reject marked default,
        // both are highlighted. GetMethods returns methods in no guaranteed order.
        if (isDefault || i == 1)
        {
          p.CssClass = "defaultAction";
          link.CssClass = "defaultAction";
        }

        p.Text = ActivityUtils.IdentifierToStringWithSpaces(method.Name) + "&nbsp;[";
        link.Click += new System.EventHandler(this.ActionLink_Click);
        TableCell newCell = ActivityUtils.AddRow(table, 1).Cells[0];
        newCell.CssClass = "action";
        newCell.Controls.Add(p);
        newCell.Controls.Add(link);
        p = new Label();
        p.Text = "]";

        if (isDefault || i == 1)
        {
          p.CssClass = "defaultAction";
        }
        
        newCell.Controls.Add(p);
      }
      
      if (i == 0)
      {
        return ActivityUtils.CreateTable(0, 0);
      }
      else
      {
        Table actionTable = ActivityUtils.CreateTable(2, 1);
        actionTable.CssClass = "Actions";
      
        TableCell cell = actionTable.Rows[0].Cells[0];
        cell.CssClass = "actionsHeader";
        Utils.WriteText(cell, "Далее");
        
        cell = actionTable.Rows[1].Cells[0];
      
        cell.CssClass = "actionList";
        cell.Controls.Add(table);
      
        return actionTable;
      }
    }
    
    /// <summary>
    /// Candidates are the actors returned for the role names shared by the state and the current
    /// actor. The current actor and users whose IsInactive is true are dropped.
    /// </summary>
    private Table CreateTransferControls()
    {
      Table table = ActivityUtils.CreateTable(1, 2);
          
      UserList = new DropDownList();
      UserList.ID = "UserList";
      string[] roleNames = ActivityUtils.Intersection(FState.GetRoleNames(), ActivitySession.CurrentActorRoleNames);
      DataObject[] users = ActivitySession.GetActorsByRoleNames(roleNames);

      foreach (DataObject user in users)
      {
        if (!DataObject.SameObjects(user, ActivitySession.CurrentActor))
        {
          bool isInactive = ((BooleanProperty)user["IsInactive"]).ValueDef(false);
          if (!isInactive)
            UserList.Items.Add(new ListItem(user["Name"].ToString(), user.Id.ToString()));
        }
      }
      
      Button transferButton = new Button();
      transferButton.ID = "transferButton";
      transferButton.CssClass = "button";
      transferButton.Click += new System.EventHandler(this.transferButton_Click);
      transferButton.Text = "Передать";

      // The list and button are placed only when there is at least one candidate; otherwise an
      // empty 1x2 table is returned and the unplaced button can never be clicked.
      if (UserList.Items.Count > 0)
      {
        table.Rows[0].Cells[0].Controls.Add(UserList);
        table.Rows[0].Cells[1].Controls.Add(transferButton);
      }
      
      return table;
    }
    
    /// <summary>
    /// Loads the history for FStateId and renders it into a 1x1 table inside its own placeholder in
    /// the history panel.
    /// </summary>
    private void CreateHistory()
    {
      ActivitySession.GetActivityStateHistory(FStateId, out var stateHistory);
      var innerTable = ActivityUtils.CreateTable(1, 1);
      var historyPlaceholder = new Panel();
      historyPlaceholder.CssClass = "historyPlaceholder";
      historyPlaceholder.Controls.Add(innerTable);
      FHistoryPanel.Controls.Add(historyPlaceholder);
      ProcessStateHistory(innerTable.Rows[0].Cells[0], stateHistory);
    }

    /// <summary>
    /// A single right-aligned "Взять" button that makes the current actor the executor of an
    /// already assigned state.
    /// </summary>
    private Table CreateReassignExecutorButton()
    {
      Table table = ActivityUtils.CreateTable(1, 1);
      table.CssClass = "transitions";
      table.Width = new Unit(100d, UnitType.Percentage);
      
      TableCell cell = table.Rows[0].Cells[0];
      cell.CssClass = "theader";
      cell.HorizontalAlign = HorizontalAlign.Right;
      
      Button button = new Button();
      button.ID = "reassignToCurrentExecutorButton";
      button.Text = "Взять";
      button.Click += new System.EventHandler(this.assignCurrentExecutor_Click);
      button.CssClass = "button";
      cell.Controls.Add(button);

      return table;
    }
    
    #endregion
    
    /// <summary>
    /// Null or empty messages are ignored. Otherwise the errors cell is restyled and the text is
    /// written into it.
    /// </summary>
    private void RenderException(string message)
    {
      if (message != null && message.Length > 0)
      {
        this.FErrorsCell.CssClass = "errorPanel";
        Utils.WriteText(this.FErrorsCell, message);
      }
    }
    
    #endregion Page creation

    #region UI Events
    
    /// <summary>
    /// Copies editor values into the state and rebuilds; the commit itself happens in OnUnload.
    /// </summary>
    private void saveButton_Click(object sender, EventArgs e)
    {
      EditorsToFields();
      ReCreateControls();
    }

    /// <summary>
    /// Translates the controls data to fields.
    /// </summary>
    private void EditorsToFields()
    {
      foreach (EditorBinder binder in FBinders)
        binder.ControlToData();
    }
    
    /// <summary>
    /// Used by both the start and take-over buttons. Rebuilding afterwards turns on the executor
    /// controls, because the current actor now matches the executor.
    /// </summary>
    private void assignCurrentExecutor_Click(object sender, EventArgs e)
    {
      FState.AssignExecutor(ActivitySession.CurrentActor); 
      ReCreateControls();
    }

    private void transferButton_Click(object sender, EventArgs e)
    {
      // Edits are committed before the transfer, so they persist even when the rollback below
      // undoes a failed transfer.
      EditorsToFields();

      ActivitySession.Commit();

      try
      {
        DataId dstActorId = new DataId(UserList.SelectedValue);
        // Choosing yourself returns without a rebuild, which leaves the controls built in
        // Page_Load.
        if (ActivitySession.CurrentActor.Id == dstActorId)
          return;

        FState.AssignExecutor(ActivitySession.DataSession["Activity/Actor"][dstActorId]);
      }
      catch (Exception ex)
      {
        ActivitySession.Rollback();
        
        // The state is fetched again after the rollback so the rebuild shows persisted data, not
        // the failed in-memory changes.
        FState = ActivitySession.Get(FStateId);

        ReCreateControls();
      	RenderException(ex.Message);

        return;
      }
         
      ReCreateControls();
    }

    /// <summary>
    /// Invokes the selected action.
    /// If the state is no longer active,
    /// redirects to the first found suitable active successor if exists
    /// else redirects to the main page.
    /// If the current actor is no longer the executor, redirects to the main page.
    /// </summary>
    private void ActionLink_Click(object sender, EventArgs e)
    {
      // Editors are committed first, so a failing action rolls back only what the action itself
      // changed.
      EditorsToFields();
      ActivitySession.Commit();
      ActionLink b = (ActionLink)sender;

      try
      {
        FState.GetType().InvokeMember(b.ActionName, BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance, null, FState, null);
      }
      catch (TargetInvocationException ex)
      {
        ActivitySession.Rollback();
        
        FState = ActivitySession.Get(FStateId);

        ReCreateControls();
      	RenderException(ex.InnerException.Message);

        return;
      }  
      
      // Each redirect ends the request, so the rebuild at the end runs only while the state is
      // still active and the current actor is still its executor.
      if (!FState.IsActive)
      {
        var successor = ActivityUtils.FindSuitableActiveSucessor(FState, ActivitySession.CurrentActorRoleNames);
        
        if (successor != null)
        {
          Response.Redirect("EmployeeActivity.aspx?id=" + successor.Id.ToString());
        }
        else
        {
          Response.Redirect("EmployeeMain.aspx");
        }
      }
      else
      {
        if (!DataObject.SameObjects(FState.Executor, ActivitySession.CurrentActor))
        {
          Response.Redirect("EmployeeMain.aspx");
        }
      }
      
      ReCreateControls();
    }

    #endregion

    #region BL methods

    /// <summary>
    /// Renders one history node recursively. A node with Start children becomes a caption above a
    /// nested table filled through ProcessNext. A leaf becomes a label when it is the current
    /// state, otherwise a link to ActivityHistory.aspx. Next successors are then appended as a new
    /// row of the table that contains cell.
    /// </summary>
    private void ProcessStateHistory(TableCell cell, StateHistory stateHistory)
    {
      if (stateHistory.Start.Count > 0)
      {
        var compositeNameAndContentTable = ActivityUtils.CreateTable(2, 1);
        cell.Controls.Add(compositeNameAndContentTable);
        compositeNameAndContentTable.CssClass = "historyCompositeTable";
        var compositeName = compositeNameAndContentTable.Rows[0].Cells[0];
        compositeName.Text = stateHistory.Name;
        compositeName.CssClass = "historyItem";
        var compositeContent = compositeNameAndContentTable.Rows[1].Cells[0];
        compositeContent.CssClass = "historySubStatesPlaceholder";
        var compositeStatesTable = ActivityUtils.CreateTable(1, 1);
        compositeStatesTable.Width = new Unit("100%");
        compositeContent.Controls.Add(compositeStatesTable);
        ProcessNext(compositeStatesTable.Rows[0].Cells[0], stateHistory.Start);
      }
      else
      {
        cell.CssClass = "historyItem";
        if (stateHistory.StateId == FStateId)
        {
          var l = new Label();
          l.Text = stateHistory.Name;
          l.CssClass = "selectedStateHistory";
          cell.Controls.Add(l);
        }
        else
        {
          var l = new HyperLink();
          l.Text = stateHistory.Name;
          l.NavigateUrl = "ActivityHistory.aspx?id=" + stateHistory.StateId.ToString();
          cell.Controls.Add(l);
        }
      }
      if (stateHistory.Next.Count == 0)
        return;
      // cell.Parent is its row and the row's Parent is the table, so cell must already sit in a
      // table row. For a chain A→B→C, A fills row 0, and B and C land in added rows 1 and 2 of the
      // same table.
      var t = (Table)cell.Parent.Parent;
      ProcessNext(ActivityUtils.AddRow(t, 1).Cells[0], stateHistory.Next);
    }
    
    /// <summary>
    /// A single successor continues directly in the given cell. Several successors are treated as
    /// parallel branches: each gets its own row and its own 1x1 table, so each branch's later Next
    /// chain grows inside that inner table.
    /// </summary>
    private void ProcessNext(TableCell cell, ArrayList states)
    {
      if (states.Count == 1)
      {
        ProcessStateHistory(cell, (StateHistory)states[0]);
      }
      else
      {
        var nextTable = ActivityUtils.CreateTable(states.Count, 1);
        nextTable.Width = new Unit("100%");
        cell.Controls.Add(nextTable);
        for (int i = 0; i < states.Count; ++i)
        {
          var state = (StateHistory)states[i];
          var c = nextTable.Rows[i].Cells[0];
          c.CssClass = "historyParallelItem";
          var t = ActivityUtils.CreateTable(1, 1);
          c.Controls.Add(t);
          ProcessStateHistory(t.Rows[0].Cells[0], state);
        }
      }
    }

    /// <summary>
    /// Reads an embedded resource of this assembly as text. If no resource has that name, the
    /// stream is null and the StreamReader constructor throws ArgumentNullException.
    /// </summary>
    private string GetResourceString(string resName)
    {
      using(Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream(resName))
      {
        StreamReader sr=new StreamReader(s);
  			return sr.ReadToEnd();
      }

    }
    
    /// <summary>
    /// ClientScriptManager keeps one block per type and key pair, so the script is emitted once
    /// even when ReCreateControls runs twice in one request.
    /// </summary>
    private void RegisterScriptBlocks()
    {
      this.Page.ClientScript.RegisterClientScriptBlock(
      	typeof(EmployeeActivityWebForm),
      	"Sydaza_ObnoDex_Activity_ClientScripts",
      	GetResourceString("Sydaza.ObnoDex.Activity.ClientScripts.js"));
    }
    
    #endregion BL methods
	}
}
