// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in AddIn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Views.Base;

namespace DevExpress.XtraGrid
{
    /// <summary>
    /// The grid: MainView shows DataSource (an IList of row objects). Under it, for each node of LevelTree, that node's
    /// view shows the detail list of the focused master row (see GridView). BeginUpdate/EndUpdate read all shown cells again.
    /// </summary>
    public class GridControl : Control, ISupportInitialize
    {
        internal const int InvalidRowHandle = int.MinValue;

        private BaseView FMainView;
        private object FDataSource;
        private int FUpdateCount;
        private bool FArranged;

        public ControlNavigator EmbeddedNavigator { get; } = new ControlNavigator();
        public GridLevelNode LevelTree { get; } = new GridLevelNode();
        public List<RepositoryItem> RepositoryItems { get; } = new List<RepositoryItem>();
        public List<BaseView> ViewCollection { get; } = new List<BaseView>();

        /// <summary>The view the user last went into; MainView at first.</summary>
        public BaseView FocusedView { get; internal set; }

        public BaseView MainView
        {
            get { return FMainView; }
            set
            {
                FMainView = value;
                FMainView.GridControl = this;
                FocusedView = value;
            }
        }

        public object DataSource
        {
            get { return FDataSource; }
            set
            {
                FDataSource = value;
                if (!FArranged)
                    ArrangeViews();
                // A source that is not an IList shows no rows in this stub; DevExpress also binds
                // IListSource sources such as a DataTable.
                FMainView.SetDataSource(value as IList);
            }
        }

        public void BeginUpdate()
        {
            FUpdateCount++;
        }

        public void EndUpdate()
        {
            if (FUpdateCount > 0 && --FUpdateCount == 0)
                RefreshData();
        }

        /// <summary>
        /// Empty in this stub; DevExpress holds back the grid's updates between BeginInit and
        /// EndInit.
        /// </summary>
        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        internal void RefreshData()
        {
            if (FUpdateCount > 0)
                return;
            FMainView.RefreshData();
            foreach (GridLevelNode level in LevelTree.Nodes)
                if (level.LevelTemplate != null)
                    level.LevelTemplate.RefreshData();
        }

        internal GridLevelNode FindLevel(string relationName)
        {
            return LevelTree.Nodes.Find(level => level.RelationName == relationName && level.LevelTemplate != null);
        }

        private void ArrangeViews()
        {
            FArranged = true;
            SuspendLayout();
            Control main = FMainView.ViewControl;
            main.Dock = DockStyle.Fill;
            Controls.Add(main);
            foreach (GridLevelNode level in LevelTree.Nodes)
            {
                if (level.LevelTemplate == null)
                    continue;
                level.LevelTemplate.GridControl = this;
                Control detail = level.LevelTemplate.ViewControl;
                detail.Dock = DockStyle.Bottom;
                detail.Height = Math.Max(120, Height / 3);
                Splitter splitter = new Splitter();
                splitter.Dock = DockStyle.Bottom;
                Controls.Add(splitter);
                Controls.Add(detail);
                level.LevelTemplate.SetDataSource(null);
            }
            ResumeLayout();
        }
    }
}
