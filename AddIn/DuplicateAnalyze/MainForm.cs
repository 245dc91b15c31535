/*
 * Lets a user pick a data application on a server and one of its metadata classes, tick the
 * properties and child classes that together form a duplicate-search key, run the search and
 * review the grouped results in a ShowForm dialog. Control runs from Load (application list) to
 * Refresh (class list and a new DataApplication), then class selection (tree, menu options, object
 * views), then Analyse (criteria from the ticked tree, search in a session, result dialog). Key
 * choices can be saved to and loaded from .scf XML files. A loaded file is kept in the static
 * Applications and FServer fields and limits the applications and classes offered. It also presets
 * the tree ticks and menu options.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using AccountingCardManagement.Client;
using DevExpress.Utils;
using Sydaza.ObnoDex.Runtime;
using DuplicateAnalyzeClassLibrary;
using MyNamespace;
using Application = System.Windows.Forms.Application;
using Control = System.Windows.Forms.Control;
using MessageBox = System.Windows.Forms.MessageBox;
using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using Timer = System.Timers.Timer;

namespace DuplicateAnalyze
{
    /// <summary>
    /// Besides the form controls, the class keeps loaded configuration in static fields, so every
    /// instance in the process shares it.
    /// </summary>
    public class MainForm : Form
    {
        #region Константы

        private const bool PropertiesControlDisabled = false;

        #endregion

        #region Элементы управления и компоненты

        private System.Windows.Forms.Label FApplicationLabel;
        private System.Windows.Forms.Label FClassLabel;
        private System.Windows.Forms.Label FPropertyLabel;
        private System.Windows.Forms.StatusBar FStatusBar;
        private System.Windows.Forms.Panel FPanel1;
        private System.Windows.Forms.Label FObjectViewLabel;
        private Button FAnalyseButton;
        private System.Windows.Forms.TreeView FPropertiesTreeView;
        private Button FRefreshButton;
        private Panel FPanel2;
        private DevExpress.XtraEditors.ComboBoxEdit FObjectViewComboBox;
        private DevExpress.XtraEditors.ComboBoxEdit FApplicationComboBox;
        private FilterEdit FClassComboBox;
        private System.ComponentModel.Container components;
        private Button FSaveConfigButton;
        private SaveFileDialog FSaveFileDialog;
        private MenuStrip FOptionsStrip;
        private ToolStripMenuItem FНастройкиToolStripMenuItem;
        private ToolStripMenuItem FИспользоватьСсылкиДляАгрегированияToolStripMenuItem;
        private ToolStripMenuItem FПолныеКритерииПоискаДляДубликатовToolStripMenuItem;
        private ToolStripMenuItem FУдалятьСсылкиНаСебяToolStripMenuItem;
        private OpenFileDialog FOpenFileDialog;
        private Button FLoadConfigButton;

        #endregion

        #region Переменные

        /// <summary>
        /// экземпляр соеинения с СУБД
        /// </summary>
        private DataApplication FApplication;
        /// <summary>
        /// Classes offered in the class combo for the current application, limited to the
        /// configured classes when a configuration is loaded.
        /// </summary>
        private ArrayList FClassList;
        private MetadataClass FCurrentClass;
        /// <summary>
        /// Saved configuration for the selected class; null when no configuration covers the
        /// current application.
        /// </summary>
        private SearchConfiguration FCurrentXmlClass;
        private static bool FConfigExists = false;
        /// <summary>
        /// Per-class configurations of the current application, keyed by class name; taken from
        /// Applications in FillClasses and reset to null by LoadConfig.
        /// </summary>
        private static SortedList<string, SearchConfiguration> FXmlClasses;
        /// <summary>
        /// Loaded configuration as application name to class name to SearchConfiguration; null when
        /// nothing is loaded or loading failed, and when set it filters both the application list
        /// and the class list.
        /// </summary>
        public static SortedList<string, SortedList<string, SearchConfiguration>> Applications;
        /// <summary>
        /// Server address from the configuration's server attribute; FillClasses and
        /// FillApplicationList fall back to a fixed default when it is null.
        /// </summary>
        private static string FServer;
        private ToolStripMenuItem FПроизводитьПерепоискToolStripMenuItem;
        /// <summary>
        /// Set after a configuration file is loaded: it keeps ClassComboBoxSelectedObjectChanged
        /// from rebuilding the tree and forces the next Refresh to reload classes, which then
        /// clears it.
        /// </summary>
        private bool FConfigurationLoaded = false;
        /// <summary>
        /// Index of the application used by the last Refresh, or -1 when none matched.
        /// </summary>
        private int FAppSelectedIndex = -1;

        #endregion

        #region Конструктор и Диструктор
        public MainForm()
        {
            // Called before InitializeComponent so the controls it creates are drawn with visual
            // styles.
            Application.EnableVisualStyles();
            InitializeComponent();
        }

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

        #endregion

        #region Автоматически генерируемый код

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            FApplicationLabel = new System.Windows.Forms.Label();
            FClassLabel = new System.Windows.Forms.Label();
            FPropertyLabel = new System.Windows.Forms.Label();
            FStatusBar = new System.Windows.Forms.StatusBar();
            FPanel1 = new System.Windows.Forms.Panel();
            FLoadConfigButton = new System.Windows.Forms.Button();
            FSaveConfigButton = new System.Windows.Forms.Button();
            FAnalyseButton = new System.Windows.Forms.Button();
            FObjectViewLabel = new System.Windows.Forms.Label();
            FPropertiesTreeView = new System.Windows.Forms.TreeView();
            FRefreshButton = new System.Windows.Forms.Button();
            FPanel2 = new System.Windows.Forms.Panel();
            FObjectViewComboBox = new DevExpress.XtraEditors.ComboBoxEdit();
            FApplicationComboBox = new DevExpress.XtraEditors.ComboBoxEdit();
            FSaveFileDialog = new System.Windows.Forms.SaveFileDialog();
            FOptionsStrip = new System.Windows.Forms.MenuStrip();
            FНастройкиToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            FИспользоватьСсылкиДляАгрегированияToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            FПолныеКритерииПоискаДляДубликатовToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            FУдалятьСсылкиНаСебяToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            FПроизводитьПерепоискToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            FOpenFileDialog = new System.Windows.Forms.OpenFileDialog();
            FClassComboBox = new MyNamespace.FilterEdit();
            FPanel1.SuspendLayout();
            FPanel2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(FObjectViewComboBox.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(FApplicationComboBox.Properties)).BeginInit();
            FOptionsStrip.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(FClassComboBox.Properties)).BeginInit();
            this.SuspendLayout();
            // 
            // FApplicationLabel
            // 
            this.FApplicationLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.FApplicationLabel.Location = new System.Drawing.Point(14, 28);
            this.FApplicationLabel.Name = "FApplicationLabel";
            this.FApplicationLabel.Size = new System.Drawing.Size(709, 15);
            this.FApplicationLabel.TabIndex = 1;
            this.FApplicationLabel.Text = "Приложение:";
            this.FApplicationLabel.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
            // 
            // FClassLabel
            // 
            this.FClassLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.FClassLabel.Location = new System.Drawing.Point(14, 73);
            this.FClassLabel.Name = "FClassLabel";
            this.FClassLabel.Size = new System.Drawing.Size(709, 15);
            this.FClassLabel.TabIndex = 5;
            this.FClassLabel.Text = "Анализируемый класс:";
            this.FClassLabel.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
            // 
            // FPropertyLabel
            // 
            this.FPropertyLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.FPropertyLabel.Location = new System.Drawing.Point(14, 173);
            this.FPropertyLabel.Name = "FPropertyLabel";
            this.FPropertyLabel.Size = new System.Drawing.Size(709, 21);
            this.FPropertyLabel.TabIndex = 9;
            this.FPropertyLabel.Text = "Свойства:";
            this.FPropertyLabel.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
            // 
            // FStatusBar
            // 
            this.FStatusBar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.FStatusBar.Dock = System.Windows.Forms.DockStyle.None;
            this.FStatusBar.Location = new System.Drawing.Point(0, 708);
            this.FStatusBar.Name = "FStatusBar";
            this.FStatusBar.Size = new System.Drawing.Size(723, 38);
            this.FStatusBar.TabIndex = 14;
            // 
            // FPanel1
            // 
            this.FPanel1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.FPanel1.Controls.Add(this.FLoadConfigButton);
            this.FPanel1.Controls.Add(this.FSaveConfigButton);
            this.FPanel1.Controls.Add(this.FAnalyseButton);
            this.FPanel1.Location = new System.Drawing.Point(0, 662);
            this.FPanel1.Name = "FPanel1";
            this.FPanel1.Size = new System.Drawing.Size(723, 46);
            this.FPanel1.TabIndex = 11;
            // 
            // FLoadConfigButton
            // 
            this.FLoadConfigButton.Location = new System.Drawing.Point(463, 7);
            this.FLoadConfigButton.Name = "FLoadConfigButton";
            this.FLoadConfigButton.Size = new System.Drawing.Size(217, 26);
            this.FLoadConfigButton.TabIndex = 14;
            this.FLoadConfigButton.Text = "Загрузить конфигурацию";
            this.FLoadConfigButton.UseVisualStyleBackColor = true;
            this.FLoadConfigButton.Click += new System.EventHandler(this.LoadConfigButton_Click);
            // 
            // FSaveConfigButton
            // 
            this.FSaveConfigButton.Enabled = false;
            this.FSaveConfigButton.Location = new System.Drawing.Point(239, 7);
            this.FSaveConfigButton.Name = "FSaveConfigButton";
            this.FSaveConfigButton.Size = new System.Drawing.Size(217, 26);
            this.FSaveConfigButton.TabIndex = 13;
            this.FSaveConfigButton.Text = "Сохранить конфигурацию";
            this.FSaveConfigButton.UseVisualStyleBackColor = true;
            this.FSaveConfigButton.Click += new System.EventHandler(this.SaveConfigButton_Click);
            // 
            // FAnalyseButton
            // 
            this.FAnalyseButton.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.FAnalyseButton.Enabled = false;
            this.FAnalyseButton.Location = new System.Drawing.Point(14, 7);
            this.FAnalyseButton.Name = "FAnalyseButton";
            this.FAnalyseButton.Size = new System.Drawing.Size(218, 26);
            this.FAnalyseButton.TabIndex = 12;
            this.FAnalyseButton.Text = "Анализировать";
            this.FAnalyseButton.Click += new System.EventHandler(this.AnalyseButton_Click);
            // 
            // FObjectViewLabel
            // 
            this.FObjectViewLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.FObjectViewLabel.Location = new System.Drawing.Point(14, 128);
            this.FObjectViewLabel.Name = "FObjectViewLabel";
            this.FObjectViewLabel.Size = new System.Drawing.Size(709, 15);
            this.FObjectViewLabel.TabIndex = 7;
            this.FObjectViewLabel.Text = "Представление объектов:";
            this.FObjectViewLabel.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
            // 
            // FPropertiesTreeView
            // 
            this.FPropertiesTreeView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.FPropertiesTreeView.CheckBoxes = true;
            this.FPropertiesTreeView.Location = new System.Drawing.Point(14, 197);
            this.FPropertiesTreeView.Name = "FPropertiesTreeView";
            this.FPropertiesTreeView.Size = new System.Drawing.Size(694, 465);
            this.FPropertiesTreeView.TabIndex = 10;
            this.FPropertiesTreeView.AfterCheck += new System.Windows.Forms.TreeViewEventHandler(this.PropertiesTreeViewAfterCheck);
            this.FPropertiesTreeView.BeforeExpand += new System.Windows.Forms.TreeViewCancelEventHandler(this.PropertiesTreeViewBeforeExpand);
            // 
            // FRefreshButton
            // 
            this.FRefreshButton.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.FRefreshButton.Location = new System.Drawing.Point(523, 3);
            this.FRefreshButton.Name = "FRefreshButton";
            this.FRefreshButton.Size = new System.Drawing.Size(167, 25);
            this.FRefreshButton.TabIndex = 4;
            this.FRefreshButton.Text = "Обновить";
            this.FRefreshButton.UseVisualStyleBackColor = true;
            this.FRefreshButton.Click += new System.EventHandler(this.RefreshButton_Click);
            // 
            // FPanel2
            // 
            this.FPanel2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.FPanel2.Controls.Add(this.FClassComboBox);
            this.FPanel2.Controls.Add(this.FRefreshButton);
            this.FPanel2.Location = new System.Drawing.Point(14, 91);
            this.FPanel2.Name = "FPanel2";
            this.FPanel2.Size = new System.Drawing.Size(694, 34);
            this.FPanel2.TabIndex = 2;
            // 
            // FObjectViewComboBox
            // 
            this.FObjectViewComboBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.FObjectViewComboBox.EditValue = "Выберите представление";
            this.FObjectViewComboBox.Enabled = false;
            this.FObjectViewComboBox.Location = new System.Drawing.Point(14, 147);
            this.FObjectViewComboBox.Name = "FObjectViewComboBox";
            this.FObjectViewComboBox.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.FObjectViewComboBox.Size = new System.Drawing.Size(694, 22);
            this.FObjectViewComboBox.TabIndex = 15;
            // 
            // FApplicationComboBox
            // 
            this.FApplicationComboBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.FApplicationComboBox.Location = new System.Drawing.Point(14, 46);
            this.FApplicationComboBox.Name = "FApplicationComboBox";
            this.FApplicationComboBox.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.FApplicationComboBox.Size = new System.Drawing.Size(694, 22);
            this.FApplicationComboBox.TabIndex = 16;
            // 
            // FSaveFileDialog
            // 
            this.FSaveFileDialog.Filter = "Search criteria files (*.scf)|*.scf";
            // 
            // FOptionsStrip
            // 
            this.FOptionsStrip.Enabled = false;
            this.FOptionsStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.FНастройкиToolStripMenuItem});
            this.FOptionsStrip.Location = new System.Drawing.Point(0, 0);
            this.FOptionsStrip.Name = "FOptionsStrip";
            this.FOptionsStrip.Size = new System.Drawing.Size(723, 28);
            this.FOptionsStrip.TabIndex = 17;
            this.FOptionsStrip.Text = "menuStrip1";
            // 
            // FНастройкиToolStripMenuItem
            // 
            this.FНастройкиToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.FИспользоватьСсылкиДляАгрегированияToolStripMenuItem,
            this.FПолныеКритерииПоискаДляДубликатовToolStripMenuItem,
            this.FУдалятьСсылкиНаСебяToolStripMenuItem,
            this.FПроизводитьПерепоискToolStripMenuItem});
            this.FНастройкиToolStripMenuItem.Name = "FНастройкиToolStripMenuItem";
            this.FНастройкиToolStripMenuItem.Size = new System.Drawing.Size(96, 24);
            this.FНастройкиToolStripMenuItem.Text = "Настройки";
            // 
            // FИспользоватьСсылкиДляАгрегированияToolStripMenuItem
            // 
            this.FИспользоватьСсылкиДляАгрегированияToolStripMenuItem.Checked = true;
            this.FИспользоватьСсылкиДляАгрегированияToolStripMenuItem.CheckOnClick = true;
            this.FИспользоватьСсылкиДляАгрегированияToolStripMenuItem.CheckState = System.Windows.Forms.CheckState.Checked;
            this.FИспользоватьСсылкиДляАгрегированияToolStripMenuItem.Name = "FИспользоватьСсылкиДляАгрегированияToolStripMenuItem";
            this.FИспользоватьСсылкиДляАгрегированияToolStripMenuItem.Size = new System.Drawing.Size(367, 24);
            this.FИспользоватьСсылкиДляАгрегированияToolStripMenuItem.Text = "Использовать ссылки для агрегирования";
            this.FИспользоватьСсылкиДляАгрегированияToolStripMenuItem.Click += new System.EventHandler(this.ИспользоватьСсылкиДляАгрегированияToolStripMenuItemClick);
            // 
            // FПолныеКритерииПоискаДляДубликатовToolStripMenuItem
            // 
            this.FПолныеКритерииПоискаДляДубликатовToolStripMenuItem.Checked = true;
            this.FПолныеКритерииПоискаДляДубликатовToolStripMenuItem.CheckOnClick = true;
            this.FПолныеКритерииПоискаДляДубликатовToolStripMenuItem.CheckState = System.Windows.Forms.CheckState.Checked;
            this.FПолныеКритерииПоискаДляДубликатовToolStripMenuItem.Name = "FПолныеКритерииПоискаДляДубликатовToolStripMenuItem";
            this.FПолныеКритерииПоискаДляДубликатовToolStripMenuItem.Size = new System.Drawing.Size(367, 24);
            this.FПолныеКритерииПоискаДляДубликатовToolStripMenuItem.Text = "Полные критерии поиска для агрегатов";
            // 
            // FУдалятьСсылкиНаСебяToolStripMenuItem
            // 
            this.FУдалятьСсылкиНаСебяToolStripMenuItem.Checked = true;
            this.FУдалятьСсылкиНаСебяToolStripMenuItem.CheckOnClick = true;
            this.FУдалятьСсылкиНаСебяToolStripMenuItem.CheckState = System.Windows.Forms.CheckState.Checked;
            this.FУдалятьСсылкиНаСебяToolStripMenuItem.Name = "FУдалятьСсылкиНаСебяToolStripMenuItem";
            this.FУдалятьСсылкиНаСебяToolStripMenuItem.Size = new System.Drawing.Size(367, 24);
            this.FУдалятьСсылкиНаСебяToolStripMenuItem.Text = "Удалять ссылки на себя";
            // 
            // FПроизводитьПерепоискToolStripMenuItem
            // 
            this.FПроизводитьПерепоискToolStripMenuItem.Checked = true;
            this.FПроизводитьПерепоискToolStripMenuItem.CheckOnClick = true;
            this.FПроизводитьПерепоискToolStripMenuItem.CheckState = System.Windows.Forms.CheckState.Checked;
            this.FПроизводитьПерепоискToolStripMenuItem.Name = "FПроизводитьПерепоискToolStripMenuItem";
            this.FПроизводитьПерепоискToolStripMenuItem.Size = new System.Drawing.Size(367, 24);
            this.FПроизводитьПерепоискToolStripMenuItem.Text = "Производить перепоиск";
            // 
            // FOpenFileDialog
            // 
            this.FOpenFileDialog.Filter = "Search criteria files (*.scf)|*.scf";
            // 
            // FClassComboBox
            // 
            this.FClassComboBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.FClassComboBox.Enabled = false;
            this.FClassComboBox.Location = new System.Drawing.Point(0, 5);
            this.FClassComboBox.Name = "FClassComboBox";
            this.FClassComboBox.Properties.AllowNullInput = DevExpress.Utils.DefaultBoolean.False;
            this.FClassComboBox.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.FClassComboBox.Properties.NullText = "";
            this.FClassComboBox.Properties.GetItemDisplayText += new MyNamespace.GetItemDisplayTextEventHandler(this.ClassComboBoxPropertiesGetItemDisplayText);
            this.FClassComboBox.SelectedObject = null;
            this.FClassComboBox.Size = new System.Drawing.Size(516, 22);
            this.FClassComboBox.TabIndex = 5;
            this.FClassComboBox.SelectedObjectChanged += new System.EventHandler(this.ClassComboBoxSelectedObjectChanged);
            // 
            // MainForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(6, 15);
            this.ClientSize = new System.Drawing.Size(723, 746);
            this.Controls.Add(this.FApplicationComboBox);
            this.Controls.Add(this.FObjectViewComboBox);
            this.Controls.Add(this.FPanel2);
            this.Controls.Add(this.FPropertiesTreeView);
            this.Controls.Add(this.FPropertyLabel);
            this.Controls.Add(this.FObjectViewLabel);
            this.Controls.Add(this.FPanel1);
            this.Controls.Add(this.FClassLabel);
            this.Controls.Add(this.FStatusBar);
            this.Controls.Add(this.FApplicationLabel);
            this.Controls.Add(this.FOptionsStrip);
            this.MainMenuStrip = this.FOptionsStrip;
            this.MinimumSize = new System.Drawing.Size(696, 462);
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Устранение дубликатов";
            this.Load += new System.EventHandler(this.DuplicateAnalyse_Load);
            this.FPanel1.ResumeLayout(false);
            this.FPanel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.FObjectViewComboBox.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.FApplicationComboBox.Properties)).EndInit();
            this.FOptionsStrip.ResumeLayout(false);
            this.FOptionsStrip.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.FClassComboBox.Properties)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Runs this form as the message loop; STAThread is required for the WinForms file
            // dialogs.
            System.Windows.Forms.Application.Run(new MainForm());
        }

        #region Метод, заполняющий список классов
        /// <summary>
        /// Rebuilds the class list for the chosen application; it does nothing until an application
        /// is selected.
        /// </summary>
        private void FillClasses()
        {
            if (FApplicationComboBox.SelectedIndex == -1)
                return;
            this.Cursor = Cursors.WaitCursor;
            // The combo text is the key into Applications, so with a configuration loaded the
            // selected name must be one of its applications.
            if (Applications != null)
                FXmlClasses = Applications[FApplicationComboBox.Text];
            FClassComboBox.Enabled = true;
            if (FServer == null)
                FServer = "localhost:3063";
            // A new DataApplication replaces the previous one on every call; Analyse creates its
            // sessions from this instance.
            FApplication = new DataApplication(FApplicationComboBox.Text,
              FServer);
            MetadataClassList l_classList = FApplication.Metadata.Classes;
            FClassList = new ArrayList();
            foreach (MetadataClass l_class in l_classList)
            {
                bool Included = true;
                // With a configuration, only configured classes are listed: a file naming classes
                // A and B shows just A and B even if the metadata has more.
                if (FXmlClasses != null)
                    Included = FXmlClasses.Keys.Contains(l_class.Name);

                if (Included)
                    FClassList.Add(l_class);
            }

            // Item captions come from ClassComboBoxPropertiesGetItemDisplayText.
            FClassComboBox.Properties.LookupObjects = FClassList;
            SetStatus("Выберите класс объектов, подлежащих анализу");
            this.Cursor = Cursors.Default;
        }
        #endregion

        #region Метод, заполняющий свойства объекта-корня
        /// <summary>
        /// Rebuilds the whole key tree, the option menu and the object-view list for the newly
        /// selected class.
        /// </summary>
        private void FillRootProperties()
        {
            this.Cursor = Cursors.WaitCursor;
            FPropertiesTreeView.Nodes.Clear();
            FCurrentClass = (MetadataClass)FClassComboBox.SelectedObject;
            // The class list was filtered to FXmlClasses keys, so the selected class name is
            // expected to be present there.
            FCurrentXmlClass = FXmlClasses != null ? FXmlClasses[FCurrentClass.Name] : null;
            // Must run before FillProperties, because CheckParentNode reads the
            // aggregation-reference menu item when it sets root-level aggregation nodes.
            SetMenuStripStatus();
            FillProperties(FPropertiesTreeView.Nodes, FCurrentClass, FCurrentXmlClass);
            FillAggregates(FPropertiesTreeView.Nodes, FCurrentClass, FCurrentXmlClass);
            FillObjectViews();
            // Analysis is allowed only when the class yields at least one selectable node.
            FAnalyseButton.Enabled = FPropertiesTreeView.Nodes.Count > 0;
            FSaveConfigButton.Enabled = true;
            SetStatus("Пометьте свойства, составляющие уникальную комбинацию ключа");
            FSaveConfigButton.Enabled = true;
            if (FCurrentXmlClass != null)
                FLoadConfigButton.Enabled = true;
            else
                FOptionsStrip.Visible = true;
            this.Cursor = Cursors.Default;
        }

        /// <summary>
        /// Each of the four options is taken from the class configuration, or set to true, the
        /// designer default, when there is none.
        /// </summary>
        private void SetMenuStripStatus()
        {
            bool l_configurationExists = FCurrentXmlClass != null;
            FOptionsStrip.Enabled = true;
            FИспользоватьСсылкиДляАгрегированияToolStripMenuItem.Checked = l_configurationExists
                ? FCurrentXmlClass.IncludeAggregationRef
                : true;

            FУдалятьСсылкиНаСебяToolStripMenuItem.Checked = l_configurationExists
                ? FCurrentXmlClass.ReplaceSelfRefs
                : true;

            FПолныеКритерииПоискаДляДубликатовToolStripMenuItem.Checked = l_configurationExists
                ? FCurrentXmlClass.UseFullSearchCriteriaForAggregates
                : true;
            FПроизводитьПерепоискToolStripMenuItem.Checked = l_configurationExists
                ? FCurrentXmlClass.RestartSearchAfterCommitted
                : true;
        }
        #endregion

        #region Заполнение свойств
        /// <summary>
        /// Adds one node per user field of the class to the given collection, tagged with its
        /// MetadataProperty; non-user fields and fields that are neither aggregation, association
        /// nor data are dropped.
        /// </summary>
        private void FillProperties(TreeNodeCollection nodes, MetadataClass currClass, SearchConfiguration xmlClass)
        {
            // Null collection or class leaves the tree untouched.
            if ((nodes == null) || (currClass == null)) return;
            MetadataPropertyList properties = currClass.Properties;
            FPropertiesTreeView.BeginUpdate();
            //Разбираем свойства на группы
            List<MetadataProperty> l_aggregates = new List<MetadataProperty>();
            List<MetadataProperty> l_properties = new List<MetadataProperty>();
            List<MetadataProperty> l_associations = new List<MetadataProperty>();
            List<MetadataProperty> l_sortedList = new List<MetadataProperty>();

            foreach (MetadataProperty property in properties)
            {
                if (!property.IsUserField)
                {
                    continue;
                }
                if (property.IsAggregation)
                {
                    l_aggregates.Add(property);
                    continue;
                }
                if (property.IsAssociation)
                {
                    l_associations.Add(property);
                    continue;
                }
                if (property.IsData)
                {
                    l_properties.Add(property);
                }
            }
            //упорядочиваем
            l_sortedList.AddRange(l_aggregates);
            l_sortedList.AddRange(l_associations);
            l_sortedList.AddRange(l_properties);
            foreach (var property in l_sortedList)
            {
                // если был указан XmlClass
                bool _isExist = false;
                if (xmlClass != null)
                    _isExist = xmlClass.PropertyNames.Contains(property.Name) && !property.IsAggregation;

                TreeNode node = nodes.Add(property.Caption + " (" + property.Name + ")");
                node.Tag = property;
                if (xmlClass != null)
                {
                    node.Checked = _isExist;
                }
                else
                    if (node.Parent != null) node.Checked = node.Parent.Checked;
                // Run after each insertion so the owner's tick, or at root level the aggregation
                // nodes, follow the current children.
                CheckParentNode(node);
            }
            FPropertiesTreeView.EndUpdate();
        }
        #endregion

        #region Заполнение агрегатов
        /// <summary>
        /// Adds a node per child-class reference, tagged with the MetadataChildRef, skipping
        /// references without a resolved class.
        /// </summary>
        private void FillAggregates(TreeNodeCollection nodes, MetadataClass currClass, SearchConfiguration xmlClass)
        {
            MetadataChildRefList childs = currClass.Childs;
            FPropertiesTreeView.BeginUpdate();
            foreach (MetadataChildRef childRef in childs)
            {
                if (childRef.ChildClass == null)
                    continue; // Нужно получить хотя бы информацию о классе
                bool l_isExist = false;
                if (xmlClass != null) l_isExist = xmlClass.ChildClasses.ContainsKey(childRef.ChildClass.Name);

                var node = nodes.Add(childRef.ChildClass.Caption + " (" + childRef.ChildClass.Name + ")");
                node.Tag = childRef;

                SearchConfiguration l_innerClassXml = null;
                // With a configuration the whole subtree is built eagerly; a child missing from
                // the file keeps l_innerClassXml null, so the recursive calls take the
                // no-configuration branch below.
                if (xmlClass != null)
                {
                    node.Checked = l_isExist;

                    if (xmlClass.ChildClasses.ContainsKey(childRef.ChildClass.Name))
                    {
                        l_innerClassXml = xmlClass.ChildClasses[childRef.ChildClass.Name];
                    }
                    FillProperties(node.Nodes, childRef.ChildClass, l_innerClassXml);
                    FillAggregates(node.Nodes, childRef.ChildClass, l_innerClassXml);
                }
                else
                {
                    if (node.Parent != null)
                        node.Checked = node.Parent.Checked;

                    //отображаем только агрегаты по которым есть данные
                    FillProperties(node.Nodes, childRef.ChildClass, l_innerClassXml);
                    // A child class with no selectable user fields is removed, so it never appears
                    // as an empty branch.
                    if (node.Nodes.Count == 0)
                    {
                        var l_owner = node.Parent != null ? node.Parent.Nodes : FPropertiesTreeView.Nodes;
                        l_owner.Remove(node);
                    }
                }
            }
            FPropertiesTreeView.EndUpdate();
        }
        #endregion

        #region Заполнение представлений объекта
        /// <summary>
        /// Lists the class's object views in metadata order, so a combo index equals the index into
        /// FCurrentClass.ObjectViews, which Analyse and Save rely on.
        /// </summary>
        private void FillObjectViews()
        {
            FObjectViewComboBox.Properties.Items.Clear();
            FObjectViewComboBox.Enabled = true;
            FObjectViewComboBox.SelectedIndex = -1;
            string l_objectViewName = null;
            if (FCurrentXmlClass != null && FCurrentXmlClass.ObjectViewName != "")
                l_objectViewName = FCurrentXmlClass.ObjectViewName;
            foreach (MetadataObjectView objectView in FCurrentClass.ObjectViews)
            {
                int idx = FObjectViewComboBox.Properties.Items.Add(objectView.Caption + " (" + objectView.Name + ")");
                // A configured view match assigns the index unconditionally, so it overrides an
                // earlier "default" pick.
                if (l_objectViewName != null)
                {
                    if (objectView.Name == l_objectViewName)
                        FObjectViewComboBox.SelectedIndex = idx;
                }
                // Falls back to the view named "default" while nothing is selected; if neither
                // exists the index stays -1 and a null view is passed on.
                if (FObjectViewComboBox.SelectedIndex == -1)
                    if (objectView.Name == "default")
                        FObjectViewComboBox.SelectedIndex = idx;
            }
        }
        #endregion

        #region Загрузка формы, заполнение приложений, анализируемых классов и свойств
        private void DuplicateAnalyse_Load(object sender, EventArgs e)
        {
            // The first application list uses the default server because no configuration has been
            // loaded yet.
            FillApplicationList();
        }
        #endregion

        #region Загрузка файла конфигурации
        /// <summary>
        /// Reads a file of the form DuplicateAnalyse(server) &gt; application(name) &gt; class,
        /// building one SearchConfiguration per class element keyed by its ClassName.
        /// </summary>
        private static void LoadConfig(string configFilePath)
        {
            try
            {
                FConfigExists = File.Exists(configFilePath);
                if (FConfigExists)
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    // With no resolver, no external resources such as DTDs are fetched while
                    // loading.
                    xmlDoc.XmlResolver = null;
                    xmlDoc.Load(configFilePath);
                    FServer = xmlDoc.DocumentElement.Attributes["server"].Value;
                    XmlNodeList l_applications = xmlDoc.DocumentElement.SelectNodes("application");
                    // A file with no application elements leaves Applications as it was;
                    // applications without class elements are skipped.
                    if (l_applications.Count > 0)
                    {
                        Applications = new SortedList<string, SortedList<string, SearchConfiguration>>();
                        foreach (XmlNode l_application in l_applications)
                        {
                            string l_appName = l_application.Attributes["name"].Value;
                            XmlNodeList l_classes = l_application.SelectNodes("class");
                            if (l_classes.Count > 0)
                            {
                                SortedList<string, SearchConfiguration> l_appClasses = new SortedList<string, SearchConfiguration>();
                                foreach (XmlNode l_classNode in l_classes)
                                {
                                    var l_xmlClass = new SearchConfiguration(l_classNode);
                                    // A repeated class or application name makes SortedList.Add
                                    // throw, which ends in the catch below like any format error.
                                    l_appClasses.Add(l_xmlClass.ClassName, l_xmlClass);
                                }
                                Applications.Add(l_appName, l_appClasses);
                            }
                        }
                    }
                }
            }
            catch
            {
                // Any failure, including a missing server or name attribute, drops the whole
                // configuration so no partial state remains.
                FServer = null;
                Applications = null;
                MessageBox.Show("Неверный формат файла конфигурации", "Ошибка загрузки конфигурации");
            }
            finally
            {
                // Clearing FXmlClasses makes the next FillClasses take the per-application set
                // from the newly loaded Applications.
                FConfigExists = false;
                FXmlClasses = null;
            }
        }
        #endregion

        #region Выполнение анализа данных
        /// <summary>
        /// Builds search criteria from the ticked tree and, if any key part is set, runs the search
        /// and opens the result dialog.
        /// </summary>
        private void AnalyseButton_Click(object sender, EventArgs e)
        {
            SetStatus("Выполняется анализ...");
            SearchCriteria l_searchCriteria = new SearchCriteria(FCurrentClass);

            FillSearchCriteria(FPropertiesTreeView.Nodes, l_searchCriteria);
            // Children counts child criteria created for ticked child-class nodes, even if none of
            // their fields are ticked.
            if (l_searchCriteria.Properties.Count > 0 || l_searchCriteria.Children.Count > 0)
            {
                // The session stays open through the search and the whole result dialog, and is
                // disposed after the dialog closes.
                using (DataSession session = FApplication.CreateSession())
                {
                    string objectView = FObjectViewComboBox.SelectedIndex < 0 ? null : FCurrentClass.ObjectViews[FObjectViewComboBox.SelectedIndex].Name;
                    //Ловим все исключения выемки данных
                    List<DataTreeList> l_groupedDataList = SearchForDuplicates(session, l_searchCriteria);

                    if (l_groupedDataList != null && l_groupedDataList.Count > 0)
                    {
                        SetStatus("Анализ завершен - обнаружены дубликаты");
                        // These are static DataTree settings, so they hold for every tree built
                        // afterwards, not just this dialog.
                        DataTree.RemoveSelfRefs = FУдалятьСсылкиНаСебяToolStripMenuItem.Checked;
                        DataTree.UseFullSearchCriteriaForAggregates = FПолныеКритерииПоискаДляДубликатовToolStripMenuItem.Checked;
                        ShowForm showForm = new ShowForm(session, l_searchCriteria, objectView, l_groupedDataList,
                                                         FПроизводитьПерепоискToolStripMenuItem.Checked,
                                                         FПолныеКритерииПоискаДляДубликатовToolStripMenuItem.Checked,
                                                         FУдалятьСсылкиНаСебяToolStripMenuItem.Checked);
                        // The main form is disabled while the result dialog is open and re-enabled
                        // once it closes.
                        Enabled = false;
                        showForm.ShowDialog();
                        Enabled = true;
                        l_groupedDataList.Clear();
                        SetStatus("Анализ завершен");
                    }
                    else
                    {
                        // A null list means the search failed and an empty list means no
                        // duplicates.
                        SetStatus(l_groupedDataList == null ? "Анализ прерван - произошла ошибка" : "Анализ завершен - дубликатов не найдено");
                    }
                }
            }
            else
                SetStatus("Задайте критерий поиска");
        }

        /// <summary>
        /// Runs DuplicateAnalyzer.LoadGroupedDataObjects under a LongOperation progress display and
        /// returns its groups, or null after an error has been shown.
        /// </summary>
        private static List<DataTreeList> SearchForDuplicates(DataSession session, SearchCriteria searchCriteria)
        {
            List<DataTreeList> l_groupedDataList = new List<DataTreeList>();
            DuplicateAnalyzer l_duplicateAnalyzer = new DuplicateAnalyzer();
            // Выполняем выемку данных из базы
            LongOperation.Begin("Загрузка данных из базы...");
            try
            {
                int loadDataProgressStatus = 0;
                l_groupedDataList = l_duplicateAnalyzer.LoadGroupedDataObjects(session, searchCriteria, progressValue =>
                    {
                        // Устанавливаем прогресс выполнения операции
                        if (progressValue > 0)
                        {
                            LongOperation.Text = @"Поиск дубликатов...";
                            LongOperation.ProgressStatusInPersents = progressValue;
                        }
                        else
                        {
                            LongOperation.ProgressStatusInPersents = loadDataProgressStatus;
                            // Cycling trace: displays 0, 10, ..., 90 on ten calls; after 90 the
                            // counter reaches 100 and resets, so the eleventh call shows 0 again.
                            loadDataProgressStatus += 10;
                            if (loadDataProgressStatus == 100) loadDataProgressStatus = 0;
                        }
                        // Pumps messages so the progress window repaints during the synchronous
                        // load.
                        Application.DoEvents();
                    });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Произошла ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                l_groupedDataList = null;
            }
            finally
            {
                // The progress display is closed on success and on error alike.
                LongOperation.End();
            }
            return l_groupedDataList;
        }
        #endregion

        #region Заполнение критерия поиска
        /// <summary>
        /// Walks the tree: an unticked node is skipped along with its subtree, a child-class node
        /// creates child criteria and recurses into them, and a property node adds its property.
        /// </summary>
        private static void FillSearchCriteria(TreeNodeCollection nodes, SearchCriteria searchCriteria)
        {
            if (nodes == null || nodes.Count == 0)
                return;
            foreach (TreeNode childNode in nodes)
            {
                if (!childNode.Checked)
                    continue;
                if (childNode.Tag is MetadataChildRef)
                {
                    // Example: ticked root field Name plus ticked child Address with ticked City
                    // gives Properties {Name} and one child criteria for Address with {City}.
                    FillSearchCriteria(childNode.Nodes,
                                       searchCriteria.CreateChildSearchCriteria(((MetadataChildRef)childNode.Tag).ChildClass));
                }
                else if (childNode.Tag is MetadataProperty)
                {
                    searchCriteria.Properties.Add((MetadataProperty)childNode.Tag);
                }
            }
        }
        #endregion

        #region Проверка загрузки формы
        static void CheckControls()
        {
            // Pumps pending messages so a new status text is painted at once during long
            // synchronous work.
            System.Windows.Forms.Application.DoEvents();
        }
        #endregion

        #region Вывод результата выполнения операции
        public void SetStatus(string status)
        {
            FStatusBar.Text = status;
            CheckControls();
        }
        #endregion

        #region Список приложений
        /// <summary>
        /// Asks the server for its application ids; with a configuration loaded only configured ids
        /// are listed (server A, B, C and a file with B list only B).
        /// </summary>
        private void FillApplicationList()
        {
            if (FServer == null)
                FServer = "localhost:3063";
            //Заполняем список имеющихся приложений
            string[] l_appIds = DataApplication.GetAppIds(FServer);
            FApplicationComboBox.Properties.Items.Clear();
            foreach (string l_appId in l_appIds)
            {
                if (Applications != null)
                {
                    if (Applications.ContainsKey(l_appId))
                        FApplicationComboBox.Properties.Items.Add(l_appId);
                }
                else
                    FApplicationComboBox.Properties.Items.Add(l_appId);
            }

            SetStatus("Выберите приложение и нажмите кнопку ОБНОВИТЬ");
        }

        #endregion

        #region Обработка событий TreeView
        private void PropertiesTreeViewAfterCheck(object sender, TreeViewEventArgs e)
        {

            // Only user clicks and keys are handled; programmatic tick changes made by the
            // propagation below report an Unknown action and do not re-enter this logic.
            if (e.Action == TreeViewAction.ByKeyboard || e.Action == TreeViewAction.ByMouse)
            {
                // A user tick on an aggregation field is undone, because CheckParentNode alone
                // sets those nodes.
                if (e.Node.Tag is MetadataProperty && ((MetadataProperty)e.Node.Tag).IsAggregation)
                    e.Node.Checked = !e.Node.Checked;
                else
                {
                    CheckParentNode(e.Node);
                    CheckChildNodes(e.Node);
                }
            }
        }
        /// <summary>
        /// Recomputes the owner's tick from a node and its siblings, then repeats upward to the
        /// root.
        /// </summary>
        private void CheckParentNode(TreeNode testNode)
        {
            TreeNodeCollection nodes;
            TreeNode parentNode = null;
            if (testNode.Parent != null)
            {
                nodes = testNode.Parent.Nodes;
                parentNode = testNode.Parent;
            }
            else
            {
                nodes = FPropertiesTreeView.Nodes;
            }
            List<TreeNode> l_aggregates = new List<TreeNode>();
            //Проверяем, отмечен ли хотя бы один дочерний узел
            bool l_check = false;
            foreach (TreeNode node in nodes)
            {
                // l_check is true if any ticked sibling is not an aggregation field; aggregation
                // fields are collected whether ticked or not.
                if (node.Checked && (!(node.Tag is MetadataProperty) || !((MetadataProperty)node.Tag).IsAggregation))
                    l_check = true;
                else if (node.Tag is MetadataProperty && ((MetadataProperty)node.Tag).IsAggregation)
                    l_aggregates.Add(node);
            }
            //если родительский узел существует, устанавливаем отметку родительского узла
            if (parentNode != null)
            {
                // Unticking the last ticked child unticks the owner, and the change keeps rising
                // level by level.
                parentNode.Checked = l_check;
                CheckParentNode(parentNode);
            }
            else //В противном случае - отмечаем или убираем отметку справочной информации
            {
                // At root level, aggregation fields are ticked only when another root node is
                // ticked and the aggregation-reference option is on.
                foreach (var l_aggregate in l_aggregates)
                {
                    l_aggregate.Checked = l_check && FИспользоватьСсылкиДляАгрегированияToolStripMenuItem.Checked;
                }
            }
        }
        /// <summary>
        /// Copies a node's tick down its whole subtree, skipping aggregation-field nodes and
        /// everything below them.
        /// </summary>
        private static void CheckChildNodes(TreeNode testNode)
        {
            //Рекурсивно отмечаем или убираем отметку дочерних узлов,
            //кроме узлов-свойств
            foreach (TreeNode node in testNode.Nodes)
            {
                if (node.Tag is MetadataProperty && ((MetadataProperty)node.Tag).IsAggregation)
                    continue;
                node.Checked = testNode.Checked;
                CheckChildNodes(node);
            }
        }

        /// <summary>
        /// Loads child-class branches lazily: an empty node gets its fields and child classes, and
        /// a node whose last child is still a field gets its child classes.
        /// </summary>
        private void PropertiesTreeViewBeforeExpand(object sender, TreeViewCancelEventArgs e)
        {
            if (e.Node.Nodes.Count == 0)
            {
                FillProperties(e.Node.Nodes, ((MetadataChildRef)e.Node.Tag).ChildClass, null);
                FillAggregates(e.Node.Nodes, ((MetadataChildRef)e.Node.Tag).ChildClass, null);
            }
            else
            {
                // After child classes are appended the last node is a child-class node, so a later
                // expand adds nothing more.
                if (e.Node.Nodes[e.Node.Nodes.Count - 1].Tag is MetadataProperty)
                    FillAggregates(e.Node.Nodes, ((MetadataChildRef)e.Node.Tag).ChildClass, null);
            }
        }
        #endregion

        #region Обработка событий

        /// <summary>
        /// Reloads classes only when the application text maps to a different item than at the last
        /// refresh, or a configuration was just loaded; pressing it twice for the same application
        /// reloads nothing the second time.
        /// </summary>
        private void RefreshButton_Click(object sender, EventArgs e)
        {
            int l_appSelectedIndex = FAppSelectedIndex;
            FAppSelectedIndex = -1;
            // The class text is cleared on every press, even when the list is not reloaded.
            FClassComboBox.Text = "";
            for (int i = 0; i < FApplicationComboBox.Properties.Items.Count; i++)
            {
                if (FApplicationComboBox.Properties.Items[i].ToString() == FApplicationComboBox.Text)
                    FAppSelectedIndex = i;
            }
            if (l_appSelectedIndex != FAppSelectedIndex || FConfigurationLoaded)
                FillClasses();
            FConfigurationLoaded = false;
        }

        private void ClassComboBoxSelectedObjectChanged(object sender, EventArgs e)
        {
            // After a configuration load, selection changes, including the clearing done by
            // LoadConfigButton_Click, do not rebuild the tree until Refresh has reloaded the
            // classes.
            if (!FConfigurationLoaded)
                FillRootProperties();
        }

        private void ClassComboBoxPropertiesGetItemDisplayText(object sender, GetItemDisplayTextEventArgs e)
        {
            var l_metadataClass = (MetadataClass)e.Item;
            if (l_metadataClass == null) return;
            // Items show as "Caption (Name)"; a null item keeps the default text.
            e.DisplayText = string.Format("{0} ({1})", l_metadataClass.Caption, l_metadataClass.Name);
        }

        /// <summary>
        /// Saves the ticked key of the current class as a one-application, one-class file in the
        /// format LoadConfig reads.
        /// </summary>
        private void SaveConfigButton_Click(object sender, EventArgs e)
        {
            DialogResult l_dlgResult = FSaveFileDialog.ShowDialog();
            if (l_dlgResult == DialogResult.OK)
            {
                SetStatus("Сохранение конфигурации...");
                string objectView = FObjectViewComboBox.SelectedIndex < 0 ? null : FCurrentClass.ObjectViews[FObjectViewComboBox.SelectedIndex].Name;
                SearchCriteria l_searchCriteria = new SearchCriteria(FCurrentClass);
                FillSearchCriteria(FPropertiesTreeView.Nodes, l_searchCriteria);
                // Besides the key, the object view and all four menu options are written, so
                // loading restores them through SetMenuStripStatus and FillObjectViews.
                string l_criteriaXml = l_searchCriteria.ToXml(objectView, FИспользоватьСсылкиДляАгрегированияToolStripMenuItem.Checked, FУдалятьСсылкиНаСебяToolStripMenuItem.Checked,
                                                              FПолныеКритерииПоискаДляДубликатовToolStripMenuItem.Checked, FПроизводитьПерепоискToolStripMenuItem.Checked);
                XmlDocument l_xmlDocument = new XmlDocument();
                // Server and application names are escaped so quotes or angle brackets cannot
                // break the attribute values.
                string l_xmlText = "<?xml version=\"1.0\"?>\n" +
                                   "<DuplicateAnalyse server='" + System.Security.SecurityElement.Escape(FServer) + "'>\n" +
                                   "<application name='" + System.Security.SecurityElement.Escape(FApplicationComboBox.Text) + "'>\n" +
                                   l_criteriaXml + "\n</application>\n</DuplicateAnalyse>";
                // Parsing the assembled text before saving makes a malformed fragment throw
                // instead of being written to disk.
                l_xmlDocument.LoadXml(l_xmlText);
                l_xmlDocument.Save(FSaveFileDialog.FileName);
                FLoadConfigButton.Enabled = true;
                SetStatus("Конфигурация сохранена в: " + FSaveFileDialog.FileName);
            }
        }

        /// <summary>
        /// Loads a file, refills the filtered application list and resets the form, so the user
        /// must pick an application and press Refresh again.
        /// </summary>
        private void LoadConfigButton_Click(object sender, EventArgs e)
        {
            DialogResult l_dlgResult = FOpenFileDialog.ShowDialog();
            if (l_dlgResult == DialogResult.OK)
            {
                LoadConfig(FOpenFileDialog.FileName);
                FillApplicationList();
                // Set before the class combo is cleared so its change handler does not rebuild the
                // tree.
                FConfigurationLoaded = true;
                FApplicationComboBox.Text = "Выберите приложение";
                FObjectViewComboBox.Text = "";
                FClassComboBox.Enabled = false;
                FClassComboBox.Text = null;
                FObjectViewComboBox.Enabled = false;
                FPropertiesTreeView.Nodes.Clear();
                FAnalyseButton.Enabled = false;
                FSaveConfigButton.Enabled = false;
            }
        }
        /// <summary>
        /// Re-applies the option to root-level aggregation fields; unlike CheckParentNode, any
        /// ticked root node counts here, aggregation fields included.
        /// </summary>
        private void ИспользоватьСсылкиДляАгрегированияToolStripMenuItemClick(object sender, EventArgs e)
        {
            bool l_check = false;
            List<TreeNode> l_aggregates = new List<TreeNode>();
            foreach (TreeNode node in FPropertiesTreeView.Nodes)
            {
                if (node.Checked)
                    l_check = true;
                if (node.Tag is MetadataProperty && ((MetadataProperty)node.Tag).IsAggregation)
                    l_aggregates.Add(node);
            }
            foreach (var l_aggregate in l_aggregates)
            {
                l_aggregate.Checked = l_check && FИспользоватьСсылкиДляАгрегированияToolStripMenuItem.Checked;
            }
        }
        #endregion
    }
}
