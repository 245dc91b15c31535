/*
 * Shows groups of duplicate objects in a two-level grid and lets the user choose a reference
 * ("etalon") object per group, mark groups for applying, and merge them into the database. A
 * constructor passes the session, search criteria and grouped objects to AnalyzeData. On Load
 * these become a TopLevelList that feeds the master view through unbound columns, one per distinct
 * navigation path, with each group's members in the detail view. Focusing a detail row sets
 * FSelectedSecondLevelRow, which the detail, go-to-object and button-enabling code read on every
 * idle tick. Committing prepares the marked groups, merges them, writes an XML replace log,
 * commits the session, then either searches again and reloads the form or closes it.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraGrid;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DuplicateAnalyzeClassLibrary;
using Sydaza.ObnoDex.Runtime;
using DataObject = Sydaza.ObnoDex.Runtime.DataObject;
using AccountingCardManagement.Client;

namespace DuplicateAnalyze
{
    public class ShowForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Detail-view row last focused or edited. It is the only source for GetSelectedDataObject
        /// and is reset to null whenever the master row focus moves.
        /// </summary>
        private SecondLevelRow FSelectedSecondLevelRow = null;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.StatusBar StatusBar;
        private System.Windows.Forms.Panel BottomPanel;
        private System.Windows.Forms.Label Label1;
        private System.Windows.Forms.Button SaveButton;
        private System.Windows.Forms.Button CommitButton;
        private System.Windows.Forms.SaveFileDialog SaveFileDialog;
        private System.Windows.Forms.Button DetailButton;
        private System.Windows.Forms.Panel LeftPanel;
        private System.Windows.Forms.Panel ButtonPanel;
        /// <summary>
        /// Grouped duplicates, one DataTreeList per group. It is either passed in by the caller or
        /// reloaded by the parameterless AnalyzeData after a commit.
        /// </summary>
        private List<DataTreeList> FRepeatedObjects;
        private DataSession FSession;
        private string FClassName;
        private string FObjectViewName;
        /// <summary>
        /// Distinct navigation paths of the search criteria. Each becomes one unbound master
        /// column, and its position in the list is the index into each row's Values.
        /// </summary>
        private List<NavigationPath> FValues;
        /// <summary>
        /// True only while there are groups and the dynamic columns still need building. FillTitles
        /// clears it, and a successful reload sets it again.
        /// </summary>
        private bool FCanFillTitles;
        private SearchCriteria FSearchCriteria;
        private System.Windows.Forms.ImageList StateImages;
        public DevExpress.XtraGrid.GridControl ResultGridControl;
        private GridView FirstLevelView;
        private GridColumn IsEtalonColumn;
        private GridColumn ObjectViewColumn;
        private RepositoryItemMemoEdit PropertyMemoEdit;
        private RepositoryItemCheckEdit IsToCommitCheckEdit;
        private RepositoryItemCheckEdit IsEtalonCheckEdit;
        private GridColumn IsToCommitColumn;
        private TopLevelList TopLevelList;
        private CheckBox SelectAllCheckBox;
        /// <summary>
        /// Guard used by SelectAllCheckBox_CheckedChanged. It is false only while
        /// IsToCommitCheckEditCheckedChanged syncs the box, so that sync does not overwrite every
        /// row's IsToCommit.
        /// </summary>
        private bool FSelectAllCheckBoxMouseClicked = true;
        private MenuStrip OptionsMenuStrip;
        private ToolStripMenuItem НастройкиToolStripMenuItem;
        private ToolStripMenuItem УдалятьСсылкиНаСебяToolStripMenuItem;
        private ToolStripMenuItem ПолныеКритерииПоискаДляАгрегатовToolStripMenuItem;
        private ToolStripMenuItem ПроизводитьПерепоискДубликатовToolStripMenuItem;
        private RepositoryItemTextEdit PropertyTextEdit;
        private Button GoToObjectButton;
        private RepositoryItemMemoEdit propertyMemoEdit;
        private GridColumn GroupCountColumn;
        private RepositoryItemTextEdit propertyTextEdit;
        private GridView SecondLevelView;

        public ShowForm()
        {
            // FCanFillTitles is still false here because nothing has run AnalyzeData yet, so this
            // constructor builds no dynamic columns.
            InitializeComponent();
            if (FCanFillTitles)
            {
                FillTitles();
            }
        }

        public ShowForm(DataSession session, SearchCriteria searchCriteria, String objectViewName, List<DataTreeList> repeatedObjects, SearchConfiguration configuration)
        {
            InitializeComponent();
            AnalyzeData(session, searchCriteria, objectViewName, repeatedObjects);

            // With no configuration, the menu checks keep their designer defaults: re-search on,
            // the other two options off.
            if (configuration == null)
                return;

            УдалятьСсылкиНаСебяToolStripMenuItem.Checked = configuration.ReplaceSelfRefs;
            ПолныеКритерииПоискаДляАгрегатовToolStripMenuItem.Checked = configuration.UseFullSearchCriteriaForAggregates;
            ПроизводитьПерепоискДубликатовToolStripMenuItem.Checked = configuration.RestartSearchAfterCommitted;
        }

        public ShowForm(DataSession session, SearchCriteria searchCriteria, String objectViewName, List<DataTreeList> repeatedObjects, bool reSearch, bool fullSearchCriteria, bool replaceSelfRefs)
        {
            InitializeComponent();
            AnalyzeData(session, searchCriteria, objectViewName, repeatedObjects);

            УдалятьСсылкиНаСебяToolStripMenuItem.Checked = replaceSelfRefs;
            ПолныеКритерииПоискаДляАгрегатовToolStripMenuItem.Checked = fullSearchCriteria;
            ПроизводитьПерепоискДубликатовToolStripMenuItem.Checked = reSearch;
        }

        private void FillTitles()
        {
            FirstLevelView.Columns.Clear();
            IsToCommitColumn.ColumnEdit = this.IsToCommitCheckEdit;
            FirstLevelView.Columns.Add(IsToCommitColumn);
            IsToCommitColumn.Width = IsToCommitColumn.MinWidth;
            GroupCountColumn.Width = GroupCountColumn.MinWidth;
            FirstLevelView.Columns.Add(GroupCountColumn);

            // Dynamic columns start at index 2 because IsToCommit and groupCount occupy 0 and 1.
            // With three paths, the columns are named "0", "1" and "2" and carry tags 2, 3 and 4.
            // FirstLevelView_CustomUnboundColumnData subtracts 2 from the tag, so tag 4 reads
            // Values[2].
            for (int i = 0; i < FValues.Count; i++)
            {
                GridColumn gridColumn = new GridColumn
                {
                    FieldName = i.ToString(),
                    Caption = FValues[i].GetPathString(),
                    Tag = i + 2,
                    ColumnEdit = this.propertyTextEdit,
                    UnboundType = UnboundColumnType.String,
                    Visible = true,
                    VisibleIndex = i + 2
                };
                gridColumn.OptionsColumn.AllowEdit = false;
                gridColumn.OptionsColumn.AllowSort = DevExpress.Utils.DefaultBoolean.True;
                FirstLevelView.Columns.Add(gridColumn);
            }

            FCanFillTitles = false;
        }

        /// <summary>
        /// Формирует вид Формы в соответствии с текущим критериев поиска дубликатов
        /// </summary>
        /// <param name="searchCriteria"></param>
        public int AnalyzeData(DataSession session, SearchCriteria searchCriteria, String objectViewName, List<DataTreeList> repeatedObjects)
        {
            // Only stores state and counts groups. The grid itself is built later in
            // ShowForm_Load, so this must run before the form is shown. The return value is the
            // number of groups.
            FSession = session;
            FSearchCriteria = searchCriteria;
            FClassName = FSearchCriteria.Class.Name;
            FValues = FSearchCriteria.ToDistinctValuesByNavigationPath();
            FObjectViewName = objectViewName;
            FRepeatedObjects = repeatedObjects;
            int rows = repeatedObjects.Count;
            // Columns are built only when there is at least one group; with zero groups the master
            // view keeps its designer columns.
            FCanFillTitles = rows > 0;

            return rows;
        }

        private int AnalyzeData()
        {
            // Reloads the groups from the stored session and criteria, used for the re-search
            // after a commit. On failure it shows the error and continues with an empty list, so
            // the return value is 0.
            DuplicateAnalyzeClassLibrary.DuplicateAnalyzer lDuplicateAnalyzer = new DuplicateAnalyzer();

            LongOperation.Begin("Загрузка данных из таблицы...");

            try
            {
                // Pseudo-progress for the loading phase, used while the callback reports 0. Each
                // such call shows the current value and then adds 10, wrapping at 100. Ten
                // zero-valued calls therefore show 0, 10, …, 90, and the counter returns to 0.
                int loadDataProgressStatus = 0;
                FRepeatedObjects = lDuplicateAnalyzer.LoadGroupedDataObjects(FSession, FSearchCriteria,
                (int progressValue) =>
                {
                    // A positive value means the search phase has begun and is shown directly. For
                    // a zero value, this assignment is immediately replaced by the pseudo-progress
                    // below.
                    LongOperation.ProgressStatusInPersents = progressValue;
                    if (progressValue > 0)
                        LongOperation.Text = "Поиск дубликатов...";
                    else
                    {
                        LongOperation.ProgressStatusInPersents = loadDataProgressStatus;
                        loadDataProgressStatus += 10;
                        if (loadDataProgressStatus == 100)
                            loadDataProgressStatus = 0;
                    }
                    // Pumps the message loop so the progress display repaints while the load runs
                    // on the UI thread.
                    Application.DoEvents();
                });

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Произошла ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                FRepeatedObjects = new List<DataTreeList>();
            }
            finally
            {
                LongOperation.End();
            }

            // Re-arms FillTitles only when the reload found groups; the caller closes the form
            // otherwise.
            FCanFillTitles = FRepeatedObjects.Count > 0;
            return FRepeatedObjects.Count;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            DevExpress.XtraGrid.GridLevelNode gridLevelNode1 = new DevExpress.XtraGrid.GridLevelNode();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ShowForm));
            this.SecondLevelView = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.IsEtalonColumn = new DevExpress.XtraGrid.Columns.GridColumn();
            this.IsEtalonCheckEdit = new DevExpress.XtraEditors.Repository.RepositoryItemCheckEdit();
            this.ObjectViewColumn = new DevExpress.XtraGrid.Columns.GridColumn();
            this.propertyMemoEdit = new DevExpress.XtraEditors.Repository.RepositoryItemMemoEdit();
            this.ResultGridControl = new DevExpress.XtraGrid.GridControl();
            this.FirstLevelView = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.IsToCommitColumn = new DevExpress.XtraGrid.Columns.GridColumn();
            this.IsToCommitCheckEdit = new DevExpress.XtraEditors.Repository.RepositoryItemCheckEdit();
            this.GroupCountColumn = new DevExpress.XtraGrid.Columns.GridColumn();
            this.propertyTextEdit = new DevExpress.XtraEditors.Repository.RepositoryItemTextEdit();
            this.StatusBar = new System.Windows.Forms.StatusBar();
            this.BottomPanel = new System.Windows.Forms.Panel();
            this.LeftPanel = new System.Windows.Forms.Panel();
            this.Label1 = new System.Windows.Forms.Label();
            this.OptionsMenuStrip = new System.Windows.Forms.MenuStrip();
            this.НастройкиToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.УдалятьСсылкиНаСебяToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.ПолныеКритерииПоискаДляАгрегатовToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.ПроизводитьПерепоискДубликатовToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.StateImages = new System.Windows.Forms.ImageList();
            this.ButtonPanel = new System.Windows.Forms.Panel();
            this.GoToObjectButton = new System.Windows.Forms.Button();
            this.SelectAllCheckBox = new System.Windows.Forms.CheckBox();
            this.DetailButton = new System.Windows.Forms.Button();
            this.CommitButton = new System.Windows.Forms.Button();
            this.SaveButton = new System.Windows.Forms.Button();
            this.SaveFileDialog = new System.Windows.Forms.SaveFileDialog();
            ((System.ComponentModel.ISupportInitialize)(this.SecondLevelView)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.IsEtalonCheckEdit)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.propertyMemoEdit)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.ResultGridControl)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.FirstLevelView)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.IsToCommitCheckEdit)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.propertyTextEdit)).BeginInit();
            this.BottomPanel.SuspendLayout();
            this.LeftPanel.SuspendLayout();
            this.OptionsMenuStrip.SuspendLayout();
            this.ButtonPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // SecondLevelView
            // 
            this.SecondLevelView.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.SecondLevelView.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] {
            this.IsEtalonColumn,
            this.ObjectViewColumn});
            this.SecondLevelView.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
            this.SecondLevelView.GridControl = this.ResultGridControl;
            this.SecondLevelView.Name = "SecondLevelView";
            this.SecondLevelView.OptionsCustomization.AllowColumnMoving = false;
            this.SecondLevelView.OptionsCustomization.AllowFilter = false;
            this.SecondLevelView.OptionsCustomization.AllowGroup = false;
            this.SecondLevelView.OptionsCustomization.AllowSort = false;
            this.SecondLevelView.OptionsFilter.AllowColumnMRUFilterList = false;
            this.SecondLevelView.OptionsFilter.AllowMRUFilterList = false;
            this.SecondLevelView.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.SecondLevelView.OptionsSelection.EnableAppearanceHideSelection = false;
            this.SecondLevelView.OptionsView.AutoCalcPreviewLineCount = true;
            this.SecondLevelView.OptionsView.ShowFilterPanelMode = DevExpress.XtraGrid.Views.Base.ShowFilterPanelMode.Never;
            this.SecondLevelView.OptionsView.ShowGroupPanel = false;
            this.SecondLevelView.OptionsView.ShowIndicator = false;
            this.SecondLevelView.ShowButtonMode = DevExpress.XtraGrid.Views.Base.ShowButtonModeEnum.ShowForFocusedCell;
            this.SecondLevelView.ViewCaption = "Дубликаты";
            this.SecondLevelView.FocusedRowChanged += new DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventHandler(this.SecondLevelView_FocusedRowChanged);
            this.SecondLevelView.DoubleClick += new System.EventHandler(this.SecondLevelView_DoubleClick);
            // 
            // IsEtalonColumn
            // 
            this.IsEtalonColumn.Caption = "Эталон";
            this.IsEtalonColumn.ColumnEdit = this.IsEtalonCheckEdit;
            this.IsEtalonColumn.FieldName = "IsEtalon";
            this.IsEtalonColumn.MinWidth = 60;
            this.IsEtalonColumn.Name = "IsEtalonColumn";
            this.IsEtalonColumn.OptionsColumn.AllowGroup = DevExpress.Utils.DefaultBoolean.False;
            this.IsEtalonColumn.OptionsColumn.AllowIncrementalSearch = false;
            this.IsEtalonColumn.OptionsColumn.AllowMove = false;
            this.IsEtalonColumn.OptionsColumn.AllowSort = DevExpress.Utils.DefaultBoolean.False;
            this.IsEtalonColumn.OptionsFilter.AllowFilter = false;
            this.IsEtalonColumn.UnboundType = DevExpress.Data.UnboundColumnType.Boolean;
            this.IsEtalonColumn.Visible = true;
            this.IsEtalonColumn.VisibleIndex = 0;
            this.IsEtalonColumn.Width = 60;
            // 
            // IsEtalonCheckEdit
            // 
            this.IsEtalonCheckEdit.AccessibleRole = System.Windows.Forms.AccessibleRole.RadioButton;
            this.IsEtalonCheckEdit.CheckStyle = ((DevExpress.XtraEditors.Controls.CheckStyles)(((DevExpress.XtraEditors.Controls.CheckStyles.Default | DevExpress.XtraEditors.Controls.CheckStyles.UserDefined1) 
            | DevExpress.XtraEditors.Controls.CheckStyles.UserDefined2)));
            this.IsEtalonCheckEdit.Name = "IsEtalonCheckEdit";
            this.IsEtalonCheckEdit.CheckedChanged += new System.EventHandler(this.IsEtalonCheckEditCheckedChanged);
            // 
            // ObjectViewColumn
            // 
            this.ObjectViewColumn.Caption = "Представление";
            this.ObjectViewColumn.ColumnEdit = this.propertyMemoEdit;
            this.ObjectViewColumn.FieldName = "DisplayText";
            this.ObjectViewColumn.Name = "ObjectViewColumn";
            this.ObjectViewColumn.OptionsColumn.AllowEdit = false;
            this.ObjectViewColumn.OptionsColumn.AllowGroup = DevExpress.Utils.DefaultBoolean.False;
            this.ObjectViewColumn.OptionsColumn.AllowIncrementalSearch = false;
            this.ObjectViewColumn.OptionsColumn.AllowMove = false;
            this.ObjectViewColumn.OptionsColumn.AllowSort = DevExpress.Utils.DefaultBoolean.False;
            this.ObjectViewColumn.OptionsColumn.ReadOnly = true;
            this.ObjectViewColumn.OptionsFilter.AllowFilter = false;
            this.ObjectViewColumn.Visible = true;
            this.ObjectViewColumn.VisibleIndex = 1;
            this.ObjectViewColumn.Width = 967;
            // 
            // propertyMemoEdit
            // 
            this.propertyMemoEdit.Appearance.Options.UseTextOptions = true;
            this.propertyMemoEdit.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.propertyMemoEdit.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.propertyMemoEdit.Name = "propertyMemoEdit";
            this.propertyMemoEdit.NullText = "{null}";
            this.propertyMemoEdit.ReadOnly = true;
            this.propertyMemoEdit.WordWrap = false;
            // 
            // ResultGridControl
            // 
            this.ResultGridControl.Dock = System.Windows.Forms.DockStyle.Fill;
            // 
            // ResultGridControl.EmbeddedNavigator
            // 
            this.ResultGridControl.EmbeddedNavigator.TextLocation = DevExpress.XtraEditors.NavigatorButtonsTextLocation.Center;
            gridLevelNode1.LevelTemplate = this.SecondLevelView;
            gridLevelNode1.RelationName = "SecondLevel";
            this.ResultGridControl.LevelTree.Nodes.AddRange(new DevExpress.XtraGrid.GridLevelNode[] {
            gridLevelNode1});
            this.ResultGridControl.Location = new System.Drawing.Point(0, 43);
            this.ResultGridControl.MainView = this.FirstLevelView;
            this.ResultGridControl.Name = "ResultGridControl";
            this.ResultGridControl.RepositoryItems.AddRange(new DevExpress.XtraEditors.Repository.RepositoryItem[] {
            this.propertyMemoEdit,
            this.IsToCommitCheckEdit,
            this.IsEtalonCheckEdit,
            this.propertyTextEdit});
            this.ResultGridControl.Size = new System.Drawing.Size(1018, 606);
            this.ResultGridControl.TabIndex = 6;
            this.ResultGridControl.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.FirstLevelView,
            this.SecondLevelView});
            // 
            // FirstLevelView
            // 
            this.FirstLevelView.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] {
            this.IsToCommitColumn,
            this.GroupCountColumn});
            this.FirstLevelView.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
            this.FirstLevelView.GridControl = this.ResultGridControl;
            this.FirstLevelView.Name = "FirstLevelView";
            this.FirstLevelView.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.FirstLevelView.OptionsSelection.EnableAppearanceHideSelection = false;
            this.FirstLevelView.OptionsView.AutoCalcPreviewLineCount = true;
            this.FirstLevelView.OptionsView.ShowFilterPanelMode = DevExpress.XtraGrid.Views.Base.ShowFilterPanelMode.Never;
            this.FirstLevelView.OptionsView.ShowGroupPanel = false;
            this.FirstLevelView.OptionsView.ShowIndicator = false;
            this.FirstLevelView.ShowButtonMode = DevExpress.XtraGrid.Views.Base.ShowButtonModeEnum.ShowForFocusedCell;
            this.FirstLevelView.MasterRowExpanded += new DevExpress.XtraGrid.Views.Grid.CustomMasterRowEventHandler(this.FirstLevelView_MasterRowExpanded);
            this.FirstLevelView.FocusedRowChanged += new DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventHandler(this.FirstLevelView_FocusedRowChanged);
            this.FirstLevelView.CustomUnboundColumnData += new DevExpress.XtraGrid.Views.Base.CustomColumnDataEventHandler(this.FirstLevelView_CustomUnboundColumnData);
            // 
            // IsToCommitColumn
            // 
            this.IsToCommitColumn.Caption = "Применить";
            this.IsToCommitColumn.ColumnEdit = this.IsToCommitCheckEdit;
            this.IsToCommitColumn.FieldName = "IsToCommit";
            this.IsToCommitColumn.MinWidth = 40;
            this.IsToCommitColumn.Name = "IsToCommitColumn";
            this.IsToCommitColumn.UnboundType = DevExpress.Data.UnboundColumnType.Boolean;
            this.IsToCommitColumn.Visible = true;
            this.IsToCommitColumn.VisibleIndex = 0;
            this.IsToCommitColumn.Width = 40;
            // 
            // IsToCommitCheckEdit
            // 
            this.IsToCommitCheckEdit.AccessibleRole = System.Windows.Forms.AccessibleRole.CheckButton;
            this.IsToCommitCheckEdit.Name = "IsToCommitCheckEdit";
            this.IsToCommitCheckEdit.CheckedChanged += new System.EventHandler(this.IsToCommitCheckEditCheckedChanged);
            // 
            // GroupCountColumn
            // 
            this.GroupCountColumn.Caption = "Количество";
            this.GroupCountColumn.FieldName = "groupCount";
            this.GroupCountColumn.MinWidth = 30;
            this.GroupCountColumn.Name = "GroupCountColumn";
            this.GroupCountColumn.OptionsColumn.AllowEdit = false;
            this.GroupCountColumn.UnboundType = DevExpress.Data.UnboundColumnType.Integer;
            this.GroupCountColumn.Visible = true;
            this.GroupCountColumn.VisibleIndex = 1;
            this.GroupCountColumn.Width = 756;
            // 
            // propertyTextEdit
            // 
            this.propertyTextEdit.Appearance.Options.UseTextOptions = true;
            this.propertyTextEdit.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.propertyTextEdit.AutoHeight = false;
            this.propertyTextEdit.Name = "propertyTextEdit";
            this.propertyTextEdit.NullText = "{null}";
            this.propertyTextEdit.ReadOnly = true;
            // 
            // StatusBar
            // 
            this.StatusBar.Location = new System.Drawing.Point(0, 693);
            this.StatusBar.Name = "StatusBar";
            this.StatusBar.Size = new System.Drawing.Size(1018, 25);
            this.StatusBar.TabIndex = 4;
            // 
            // BottomPanel
            // 
            this.BottomPanel.Controls.Add(this.LeftPanel);
            this.BottomPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.BottomPanel.Location = new System.Drawing.Point(0, 0);
            this.BottomPanel.Name = "BottomPanel";
            this.BottomPanel.Size = new System.Drawing.Size(1018, 649);
            this.BottomPanel.TabIndex = 6;
            // 
            // LeftPanel
            // 
            this.LeftPanel.Controls.Add(this.ResultGridControl);
            this.LeftPanel.Controls.Add(this.Label1);
            this.LeftPanel.Controls.Add(this.OptionsMenuStrip);
            this.LeftPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.LeftPanel.Location = new System.Drawing.Point(0, 0);
            this.LeftPanel.Name = "LeftPanel";
            this.LeftPanel.Size = new System.Drawing.Size(1018, 649);
            this.LeftPanel.TabIndex = 4;
            // 
            // Label1
            // 
            this.Label1.Dock = System.Windows.Forms.DockStyle.Top;
            this.Label1.Location = new System.Drawing.Point(0, 28);
            this.Label1.Name = "Label1";
            this.Label1.Size = new System.Drawing.Size(1018, 15);
            this.Label1.TabIndex = 4;
            this.Label1.Text = "Группы объектов - дубликатов:";
            // 
            // OptionsMenuStrip
            // 
            this.OptionsMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.НастройкиToolStripMenuItem});
            this.OptionsMenuStrip.Location = new System.Drawing.Point(0, 0);
            this.OptionsMenuStrip.Name = "OptionsMenuStrip";
            this.OptionsMenuStrip.Size = new System.Drawing.Size(1018, 28);
            this.OptionsMenuStrip.TabIndex = 7;
            this.OptionsMenuStrip.Text = "menuStrip1";
            // 
            // НастройкиToolStripMenuItem
            // 
            this.НастройкиToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.УдалятьСсылкиНаСебяToolStripMenuItem,
            this.ПолныеКритерииПоискаДляАгрегатовToolStripMenuItem,
            this.ПроизводитьПерепоискДубликатовToolStripMenuItem});
            this.НастройкиToolStripMenuItem.Name = "НастройкиToolStripMenuItem";
            this.НастройкиToolStripMenuItem.Size = new System.Drawing.Size(96, 24);
            this.НастройкиToolStripMenuItem.Text = "Настройки";
            // 
            // УдалятьСсылкиНаСебяToolStripMenuItem
            // 
            this.УдалятьСсылкиНаСебяToolStripMenuItem.CheckOnClick = true;
            this.УдалятьСсылкиНаСебяToolStripMenuItem.Name = "УдалятьСсылкиНаСебяToolStripMenuItem";
            this.УдалятьСсылкиНаСебяToolStripMenuItem.Size = new System.Drawing.Size(357, 24);
            this.УдалятьСсылкиНаСебяToolStripMenuItem.Text = "Удалять ссылки на себя";
            // 
            // ПолныеКритерииПоискаДляАгрегатовToolStripMenuItem
            // 
            this.ПолныеКритерииПоискаДляАгрегатовToolStripMenuItem.CheckOnClick = true;
            this.ПолныеКритерииПоискаДляАгрегатовToolStripMenuItem.Name = "ПолныеКритерииПоискаДляАгрегатовToolStripMenuItem";
            this.ПолныеКритерииПоискаДляАгрегатовToolStripMenuItem.Size = new System.Drawing.Size(357, 24);
            this.ПолныеКритерииПоискаДляАгрегатовToolStripMenuItem.Text = "Полные критерии поиска для агрегатов";
            // 
            // ПроизводитьПерепоискДубликатовToolStripMenuItem
            // 
            this.ПроизводитьПерепоискДубликатовToolStripMenuItem.Checked = true;
            this.ПроизводитьПерепоискДубликатовToolStripMenuItem.CheckOnClick = true;
            this.ПроизводитьПерепоискДубликатовToolStripMenuItem.CheckState = System.Windows.Forms.CheckState.Checked;
            this.ПроизводитьПерепоискДубликатовToolStripMenuItem.Name = "ПроизводитьПерепоискДубликатовToolStripMenuItem";
            this.ПроизводитьПерепоискДубликатовToolStripMenuItem.Size = new System.Drawing.Size(357, 24);
            this.ПроизводитьПерепоискДубликатовToolStripMenuItem.Text = "Производить перепоиск дубликатов";
            // 
            // StateImages
            // 
            this.StateImages.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("StateImages.ImageStream")));
            this.StateImages.TransparentColor = System.Drawing.Color.Transparent;
            this.StateImages.Images.SetKeyName(0, "UnChecked.bmp");
            this.StateImages.Images.SetKeyName(1, "Checked.bmp");
            // 
            // ButtonPanel
            // 
            this.ButtonPanel.Controls.Add(this.GoToObjectButton);
            this.ButtonPanel.Controls.Add(this.SelectAllCheckBox);
            this.ButtonPanel.Controls.Add(this.DetailButton);
            this.ButtonPanel.Controls.Add(this.CommitButton);
            this.ButtonPanel.Controls.Add(this.SaveButton);
            this.ButtonPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.ButtonPanel.Location = new System.Drawing.Point(0, 649);
            this.ButtonPanel.Name = "ButtonPanel";
            this.ButtonPanel.Size = new System.Drawing.Size(1018, 44);
            this.ButtonPanel.TabIndex = 7;
            // 
            // GoToObjectButton
            // 
            this.GoToObjectButton.Location = new System.Drawing.Point(399, 8);
            this.GoToObjectButton.Name = "GoToObjectButton";
            this.GoToObjectButton.Size = new System.Drawing.Size(160, 26);
            this.GoToObjectButton.TabIndex = 11;
            this.GoToObjectButton.Text = "Перейти к объекту";
            this.GoToObjectButton.UseVisualStyleBackColor = true;
            this.GoToObjectButton.Click += new System.EventHandler(this.GoToObjectButton_Click);
            // 
            // SelectAllCheckBox
            // 
            this.SelectAllCheckBox.AutoSize = true;
            this.SelectAllCheckBox.Location = new System.Drawing.Point(14, 12);
            this.SelectAllCheckBox.Name = "SelectAllCheckBox";
            this.SelectAllCheckBox.Size = new System.Drawing.Size(113, 21);
            this.SelectAllCheckBox.TabIndex = 10;
            this.SelectAllCheckBox.Text = "Выбрать все";
            this.SelectAllCheckBox.UseVisualStyleBackColor = true;
            this.SelectAllCheckBox.CheckedChanged += new System.EventHandler(this.SelectAllCheckBox_CheckedChanged);
            // 
            // DetailButton
            // 
            this.DetailButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.DetailButton.Location = new System.Drawing.Point(621, 8);
            this.DetailButton.Name = "DetailButton";
            this.DetailButton.Size = new System.Drawing.Size(168, 26);
            this.DetailButton.TabIndex = 9;
            this.DetailButton.Text = "Показать детализацию";
            this.DetailButton.Click += new System.EventHandler(this.DetailButton_Click);
            // 
            // CommitButton
            // 
            this.CommitButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.CommitButton.Location = new System.Drawing.Point(162, 8);
            this.CommitButton.Name = "CommitButton";
            this.CommitButton.Size = new System.Drawing.Size(168, 26);
            this.CommitButton.TabIndex = 8;
            this.CommitButton.Text = "Применить изменения";
            this.CommitButton.Click += new System.EventHandler(this.CommitButton_Click);
            // 
            // SaveButton
            // 
            this.SaveButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.SaveButton.Location = new System.Drawing.Point(835, 7);
            this.SaveButton.Name = "SaveButton";
            this.SaveButton.Size = new System.Drawing.Size(168, 26);
            this.SaveButton.TabIndex = 7;
            this.SaveButton.Text = "Сохранить журнал";
            this.SaveButton.Click += new System.EventHandler(this.SaveButton_Click);
            // 
            // ShowForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(6, 15);
            this.ClientSize = new System.Drawing.Size(1018, 718);
            this.Controls.Add(this.BottomPanel);
            this.Controls.Add(this.ButtonPanel);
            this.Controls.Add(this.StatusBar);
            this.MainMenuStrip = this.OptionsMenuStrip;
            this.Name = "ShowForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Результат анализа";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.ShowForm_FormClosed);
            this.Load += new System.EventHandler(this.ShowForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.SecondLevelView)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.IsEtalonCheckEdit)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.propertyMemoEdit)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.ResultGridControl)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.FirstLevelView)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.IsToCommitCheckEdit)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.propertyTextEdit)).EndInit();
            this.BottomPanel.ResumeLayout(false);
            this.LeftPanel.ResumeLayout(false);
            this.LeftPanel.PerformLayout();
            this.OptionsMenuStrip.ResumeLayout(false);
            this.OptionsMenuStrip.PerformLayout();
            this.ButtonPanel.ResumeLayout(false);
            this.ButtonPanel.PerformLayout();
            this.ResumeLayout(false);

        }
        #endregion

        private void ShowForm_Load(object sender, EventArgs e)
        {
            // Removing before adding keeps a single subscription, because CommitButton_Click calls
            // this handler again after a re-search.
            Application.Idle -= Application_Idle;
            Application.Idle += Application_Idle;

            // A fresh list is built on each load, so rows, etalon choices and IsToCommit flags
            // from a previous pass are discarded.
            TopLevelList = new TopLevelList();
            LongOperation.Begin("Подготовка таблицы результатов...");

            try
            {
                TopLevelList.FillValues(FRepeatedObjects, FValues, FSession, 
                                        FObjectViewName, (int progressValue) => 
                    {
                        LongOperation.ProgressStatusInPersents = progressValue;
                        Application.DoEvents();
                    });
            }

            catch (Exception ex)
            {
                // After an error the list may be partly filled, yet it is still bound and counted
                // below.
                MessageBox.Show(ex.ToString(), "Произошла ошибка!", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                LongOperation.End();
            }

            if (FCanFillTitles)
            {
                FillTitles();
            }
            // Binding happens after the columns exist, so the unbound handler can find each
            // column's Tag.
            ResultGridControl.DataSource = TopLevelList;
            // The guard flag is true here, so if the box was checked this clears IsToCommit on
            // every new row through SelectAllCheckBox_CheckedChanged.
            SelectAllCheckBox.Checked = false;

            this.Text = "Результат анализа : найдено " + TopLevelList.Count + " групп дубликатов";
            SetStatus("Найдено " + TopLevelList.Count + " групп дубликатов");
        }

        /// <summary>
        /// Runs on every application idle event and recomputes button states from current data
        /// rather than tracking changes. Commit needs at least one marked group; details and go-to
        /// need a selected detail row.
        /// </summary>
        private void CheckControls()
        {
            SaveButton.Enabled = FirstLevelView.FocusedValue != null;
            bool valueExists = false;

            for (int i = 0; i < TopLevelList.Count; i++)
            {
                if (TopLevelList[i].IsToCommit)
                {
                    valueExists = true;
                    break;
                }
            }

            CommitButton.Enabled = valueExists;
            GoToObjectButton.Enabled = DetailButton.Enabled = GetSelectedDataObject() != null;
        }

        /// <summary>
        /// Обновляет статусную строку
        /// </summary>
        /// <param name="status"></param>
        private void SetStatus(String status)
        {
            // Update forces an immediate repaint, so the text shows even while a long step keeps
            // the UI thread busy.
            StatusBar.Text = status;
            StatusBar.Update();
        }

        /// <summary>
        /// Подтверждает изменения
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CommitButton_Click(object sender, System.EventArgs e)
        {
            if (System.Windows.Forms.MessageBox.Show("Применить изменения в базе данных?\n", "", System.Windows.Forms.MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                // The log goes to a "Log" folder beside the executable, named by the current time
                // in yyyyMMdd_HHmmss format. The folder is created if it is missing.
                string executablePath = Directory.GetParent(Application.ExecutablePath).FullName;
                string logFile = Path.Combine(executablePath, "Log", DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xml");
                Directory.CreateDirectory(Directory.GetParent(logFile).FullName);

                // Order matters. Marked groups are prepared first, the two menu options are copied
                // into static DataTree settings, and then the merge runs. A false or null result
                // at either step stops before anything is logged or committed.
                if (!PrepareValues())
                    return;

                DataTree.UseFullSearchCriteriaForAggregates = ПолныеКритерииПоискаДляАгрегатовToolStripMenuItem.Checked;
                DataTree.RemoveSelfRefs = УдалятьСсылкиНаСебяToolStripMenuItem.Checked;
                String result = RemoveDuplicates();
                if (result == null)
                    return;

                XmlDocument xml = new System.Xml.XmlDocument();
                // RemoveDuplicates returns bare XML fragments, so they are wrapped in a single
                // ReplaceLog root before parsing. Malformed fragments would throw here, before the
                // session commit.
                xml.LoadXml("<?xml version=\"1.0\"?>\n<ReplaceLog>\n" + result + "\n</ReplaceLog>");
                if (!string.IsNullOrEmpty(logFile))
                    xml.Save(logFile);

                // The log is written before this commit, so it exists even if the commit fails.
                FSession.Commit();

                // With re-search on, the data is reloaded and ShowForm_Load rebuilds the grid. The
                // form closes when no groups remain or when re-search is off.
                if (ПроизводитьПерепоискДубликатовToolStripMenuItem.Checked)
                    if (AnalyzeData() > 0)
                    {
                        ShowForm_Load(null, null);
                        SetStatus("Найдено " + FRepeatedObjects.Count + " групп дубликатов");
                    }
                    else
                        Close();
                else
                    Close();
            }
        }

        /// <summary>
        /// Производит слияние дубликатов
        /// </summary>
        private String RemoveDuplicates()
        {
            String result = "";

            LongOperation.Begin("Удаление дубликатов...");
            try
            {
                // Merges every prepared group through DataTree using the list's key/value pairs
                // and returns the log fragments.
                result = DataTree.RemoveDuplicates(FSession, TopLevelList.ToKeyValuePairs(), (int progressValue) =>
                {
                    LongOperation.ProgressStatusInPersents = progressValue;
                    Application.DoEvents();
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Произошла ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // On failure the session is rolled back and null is returned, which makes
                // CommitButton_Click stop without logging or committing.
                FSession.Rollback();
                result = null;
            }
            finally
            {
                LongOperation.End();
            }

            return result;
        }


        /// <summary>
        /// Вычисляет значения эталонных объектов и помечает объекты на удаление
        /// </summary>
        private bool PrepareValues()
        {
            LongOperation.Begin("Подготовка групп дубликатов к удалению...");
            try
            {
                // Fills each marked group's reference values and marks the other objects for
                // removal. An exception returns false, so the merge never starts.
                TopLevelList.PrepareGroupsForCommitting((int progressValue) =>
                {
                    LongOperation.ProgressStatusInPersents = progressValue;
                    Application.DoEvents();
                });

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Произошла ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            finally
            {
                LongOperation.End();
            }
            return true;
        }

        /// <summary>
        /// Выводит детализацию выбранного объекта
        /// </summary>
        private void ShowDetails()
        {
            DataObject lDataObject = GetSelectedDataObject();
            if (lDataObject == null)
                return;

            bool canShow = true;

            // An object that already has an open details window only reactivates that window;
            // SameObject compares identity across DataObject instances.
            foreach (ObjectDetailsForm form in FShownDetailsForms)
            {
                if (form.dataObject.SameObject(lDataObject))
                {
                    form.Activate();
                    canShow = false;
                    break;
                }
            }

            if (canShow)
            {
                DataObjectExternalLinks[] lLinks =
                    FSession.QueryExternalLinks(new DataObject[] { lDataObject });

                // Only one object is queried, so only the first result is checked. A window opens
                // only when the object has external links and is added to FShownDetailsForms so it
                // can be closed later.
                if (lLinks[0].GetObjects().Length > 0)
                {
                    ObjectDetailsForm lShowForm = new ObjectDetailsForm(lLinks, FShownDetailsForms);
                    lShowForm.Show();
                    FShownDetailsForms.Add(lShowForm);
                }
                else
                    MessageBox.Show("Объект не имеет внешних ссылок", "Детализация", MessageBoxButtons.OK);
            }
        }

        /// <summary>
        /// Writes a replace log for the focused group without touching the database. The file is
        /// chosen first, and then exactly one selected group is required.
        /// </summary>
        private void SaveButton_Click(object sender, EventArgs e)
        {
            DialogResult lDialogResult = SaveFileDialog.ShowDialog();
            if (lDialogResult != System.Windows.Forms.DialogResult.OK)
                return;

            if (FirstLevelView.SelectedRowsCount != 1)
            {
                SetStatus("Выберите группу дубликатов.");
                return;
            }

            string lResultString = "";

            // Converts the view's row handle into a TopLevelList index, so the result stays
            // correct when the view is sorted.
            int rowHandle = FirstLevelView.GetDataSourceRowIndex(FirstLevelView.FocusedRowHandle);

            var lGroup = TopLevelList[rowHandle].Group;

            // Ensures the group has a reference object before reading EtalonTree. Every other
            // member of the group gets one log element pointing to that object's id.
            TopLevelList[rowHandle].SetEtalon();

            var lEtalon = TopLevelList[rowHandle].EtalonTree;
            string lNewId = lEtalon.Data.Id.ToString();

            DataTreeList lRemovingObjects = new DataTreeList();
            lRemovingObjects.AddRange(lGroup);
            lRemovingObjects.Remove(lEtalon.Data);

            foreach (DataTree tree in lRemovingObjects)
            {
                if (lResultString != "")
                    lResultString = lResultString + "\n";
                string lOldId = tree.Data.Id.ToString();
                // Slashes in the class name become underscores because the name is used as an XML
                // element name; class "A/B" yields <A_B old-id='…' new-id='…'/>.
                lResultString = lResultString + "<" + FClassName.Replace('/', '_') + " old-id='" + lOldId + "' new-id='" + lNewId + "'/>";
            }

            SetStatus("Подготовка к слиянию завершена. Журнал сохраняется.");

            XmlDocument lXml = new XmlDocument();
            lXml.LoadXml("<?xml version=\"1.0\"?>\n<ReplaceLog>\n" + lResultString + "\n</ReplaceLog>");
            lXml.Save(SaveFileDialog.FileName);

            SetStatus("Журнал сохранен в: " + SaveFileDialog.FileName);
        }

        private void DetailButton_Click(object sender, EventArgs e)
        {
            ShowDetails();
        }

        private void Application_Idle(object sender, EventArgs e)
        {
            CheckControls();
        }

        /// <summary>
        /// Supplies every master column, since all of them are unbound. Fields are matched by name,
        /// and all other columns are path columns found through Tag. Only IsToCommit can be written
        /// back.
        /// </summary>
        private void FirstLevelView_CustomUnboundColumnData(object sender, CustomColumnDataEventArgs e)
        {
            if (e.IsGetData)
                if (e.Column.FieldName == "IsToCommit")
                {
                    e.Value = TopLevelList[e.ListSourceRowIndex].IsToCommit;
                }
                else if (e.Column.FieldName == "groupCount")
                {
                    // The group count is the number of detail rows in the group.
                    e.Value = TopLevelList[e.ListSourceRowIndex].SecondLevel.Count;
                }
                else
                {
                    e.Value = TopLevelList[e.ListSourceRowIndex].Values[((int)e.Column.Tag) - 2];
                }
            else
                if (e.IsSetData)
                {
                    if (e.Column.FieldName == "IsToCommit")
                    {
                        TopLevelList[e.ListSourceRowIndex].IsToCommit = (bool)e.Value;
                    }
                }
        }

        private void IsToCommitCheckEditCheckedChanged(object sender, EventArgs e)
        {
            // Writes the new state straight to the focused row and then syncs the select-all box.
            // The guard is lowered first so that the sync does not push the box's state back onto
            // every row. With an empty list, lSelectAll stays true.
            TopLevelList[FirstLevelView.GetDataSourceRowIndex(FirstLevelView.FocusedRowHandle)].IsToCommit = ((CheckEdit)sender).Checked;
            FSelectAllCheckBoxMouseClicked = false;
            bool lSelectAll = true;
            for (int i = 0; i < TopLevelList.Count; i++)
            {
                if (!TopLevelList[i].IsToCommit)
                {
                    lSelectAll = false;
                    break;
                }
            }
            SelectAllCheckBox.Checked = lSelectAll;
            // Restored here as well, because CheckedChanged does not fire, and so does not reset
            // the flag, when the box's state is unchanged.
            FSelectAllCheckBoxMouseClicked = true;
        }

        private DataObject GetSelectedDataObject()
        {
            return FSelectedSecondLevelRow == null ? null : FSelectedSecondLevelRow.DataTree.Data;
        }

        /// <summary>
        /// Устанавливает параметр IsEtalon дубликатов в таблицу
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void IsEtalonCheckEditCheckedChanged(object sender, EventArgs e)
        {
            // The focused view is the detail view holding the clicked checkbox. Its row's position
            // in the parent group is passed to SetEtalon. BeginUpdate/EndUpdate repaints the grid
            // so the other members' checkboxes refresh.
            ResultGridControl.BeginUpdate();
            GridView view = ResultGridControl.FocusedView as GridView;
            object row = view.GetFocusedRow();
            FSelectedSecondLevelRow = (SecondLevelRow)row;
            int pos = FSelectedSecondLevelRow.ParentTopLevelRow.SecondLevel.IndexOf(FSelectedSecondLevelRow);
            FSelectedSecondLevelRow.ParentTopLevelRow.SetEtalon(pos);
            ResultGridControl.EndUpdate();
        }

        private void SecondLevelView_FocusedRowChanged(object sender, DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventArgs e)
        {
            GridView view = (GridView)sender;
            // The row is null when the detail view has no focused row, which disables the detail
            // and go-to buttons.
            FSelectedSecondLevelRow = (SecondLevelRow)view.GetRow(e.FocusedRowHandle);
        }

        private void SecondLevelView_DoubleClick(object sender, EventArgs e)
        {
            ShowDetails();
        }

        private void FirstLevelView_FocusedRowChanged(object sender, FocusedRowChangedEventArgs e)
        {
            // Moving to another group drops the detail selection and closes every open details
            // window.
            FSelectedSecondLevelRow = null;

            // The loop ends only when each Close removes its form from FShownDetailsForms, since
            // the list itself is never shrunk here.
            while (FShownDetailsForms.Count > 0)
            {
                var form = FShownDetailsForms[0];
                form.Close();
            }

            FShownDetailsForms = new List<ObjectDetailsForm>();
        }

        private void SelectAllCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            // Acts only on a user change. A programmatic sync from
            // IsToCommitCheckEditCheckedChanged just re-arms the flag. The empty
            // BeginUpdate/EndUpdate pair forces the grid to repaint the new checkbox values.
            if (FSelectAllCheckBoxMouseClicked)
            {
                for (int i = 0; i < TopLevelList.Count; i++)
                {
                    TopLevelList[i].IsToCommit = SelectAllCheckBox.Checked;
                }
                ResultGridControl.BeginUpdate();
                ResultGridControl.EndUpdate();
            }
            else
                FSelectAllCheckBoxMouseClicked = true;
        }

        private void FirstLevelView_MasterRowExpanded(object sender, CustomMasterRowEventArgs e)
        {
            this.Cursor = Cursors.WaitCursor;
            // Expanding a group sets its reference object and detail texts on demand.
            // SetDisplayTexts is the left operand of ||, so it always runs. The grid repaints only
            // if either call reports a change.
            bool lNeedRefresh = TopLevelList[FirstLevelView.GetDataSourceRowIndex(e.RowHandle)].SetEtalon();
            lNeedRefresh = TopLevelList[FirstLevelView.GetDataSourceRowIndex(e.RowHandle)].SetDisplayTexts() || lNeedRefresh;

            if (lNeedRefresh)
            {
                ResultGridControl.BeginUpdate();
                ResultGridControl.EndUpdate();
            }
            this.Cursor = Cursors.Default;
        }

        /// <summary>
        /// Open details windows for the current group. The list is passed to each window's
        /// constructor, and windows are closed on group change or form close.
        /// </summary>
        private List<ObjectDetailsForm> FShownDetailsForms = new System.Collections.Generic.List<ObjectDetailsForm>();

        private void ShowForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Application.Idle is a static event, so the handler must be removed here; otherwise
            // the closed form stays referenced and CheckControls keeps running.
            Application.Idle -= Application_Idle;
            while (FShownDetailsForms.Count > 0)
            {
                FShownDetailsForms[0].Close();
            }
        }

        private void GoToObjectButton_Click(object sender, EventArgs e)
        {
            var dataObject = GetSelectedDataObject();
            if (dataObject == null)
                return;
            // The server address must contain a colon, and only the part before the first one is
            // kept, so "host:8080" becomes "host". The browser is then opened on the object's
            // page, built from that host, the application id, the class name and the object id.
            string srv = dataObject.Session.Application.CentralServerAddress;
            srv = srv.Substring(0, srv.IndexOf(':'));

            System.Diagnostics.Process.Start("iexplore.exe",
                string.Format("http://{0}/{1}/obnodex/object_data_form.asp?class={2}&id={3}", 
                                srv,
                                dataObject.Session.Application.Id,
                                dataObject.Class.Name, 
                                dataObject.Id));
        }
    }
}
