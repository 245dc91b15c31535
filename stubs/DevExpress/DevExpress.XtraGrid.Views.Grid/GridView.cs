// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in AddIn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;

namespace DevExpress.XtraGrid.Views.Grid
{
    /// <summary>
    /// A table view over a DataGridView. Rows are the items of the data source; a row handle is the row's place on
    /// screen, GetDataSourceRowIndex its index in the list (they differ once the user sorts by a column header).
    /// Bound columns read and write the public property FieldName of the row object; unbound ones go through
    /// CustomUnboundColumnData. A click (or Space) on an editable check cell toggles it: the column's
    /// RepositoryItemCheckEdit raises CheckedChanged, the value is written, and the whole grid is read again.
    /// Master-detail: when the data source is an IRelationList, focusing a master row shows the row's detail list in the
    /// view that the GridControl's LevelTree registers under the relation name, then raises MasterRowExpanded.
    /// </summary>
    public class GridView : BaseView
    {
        private DataGridView FGrid;
        private IList FList;
        private int[] FOrder = new int[0];
        private int FFocusedRowHandle = GridControl.InvalidRowHandle;
        private bool FFilling;
        private bool FColumnsChanged = true;
        private GridColumn FSortColumn;
        private bool FSortDescending;

        public GridView()
        {
            Columns = new GridColumnCollection(delegate { FColumnsChanged = true; });
        }

        public GridColumnCollection Columns { get; }
        public BorderStyles BorderStyle { get; set; }
        /// <summary>
        /// FocusRectStyle, ShowButtonMode and ViewCaption are only held in this stub. DevExpress
        /// draws the focus rectangle as FocusRectStyle says, shows in-place editor buttons as
        /// ShowButtonMode says, and can show ViewCaption above the view.
        /// </summary>
        public DrawFocusRectStyle FocusRectStyle { get; set; }
        public ShowButtonModeEnum ShowButtonMode { get; set; }
        public string ViewCaption { get; set; }
        public GridOptionsCustomization OptionsCustomization { get; } = new GridOptionsCustomization();
        public GridOptionsFilter OptionsFilter { get; } = new GridOptionsFilter();
        public GridOptionsSelection OptionsSelection { get; } = new GridOptionsSelection();
        public GridOptionsView OptionsView { get; } = new GridOptionsView();

        public event FocusedRowChangedEventHandler FocusedRowChanged;
        public event EventHandler DoubleClick;
        public event CustomMasterRowEventHandler MasterRowExpanded;
        public event CustomColumnDataEventHandler CustomUnboundColumnData;

        public int FocusedRowHandle
        {
            get { return FFocusedRowHandle; }
        }

        /// <summary>The value of the focused cell.</summary>
        public object FocusedValue
        {
            get
            {
                if (!IsValidRowHandle(FFocusedRowHandle) || FGrid.CurrentCell == null)
                    return null;
                return GetListValue(FOrder[FFocusedRowHandle], (GridColumn)FGrid.Columns[FGrid.CurrentCell.ColumnIndex].Tag);
            }
        }

        public int SelectedRowsCount
        {
            get { return FGrid == null ? 0 : FGrid.SelectedRows.Count; }
        }

        public int GetDataSourceRowIndex(int rowHandle)
        {
            return IsValidRowHandle(rowHandle) ? FOrder[rowHandle] : -1;
        }

        public object GetRow(int rowHandle)
        {
            return IsValidRowHandle(rowHandle) ? FList[FOrder[rowHandle]] : null;
        }

        public object GetFocusedRow()
        {
            return GetRow(FFocusedRowHandle);
        }

        /// <summary>
        /// Valid handles here run only from 0 to the row count minus one. DevExpress also gives
        /// negative handles to group rows and to the new item row, which this grid never has.
        /// </summary>
        private bool IsValidRowHandle(int rowHandle)
        {
            return rowHandle >= 0 && rowHandle < FOrder.Length;
        }

        internal override Control ViewControl
        {
            get
            {
                if (FGrid == null)
                    CreateGrid();
                return FGrid;
            }
        }

        internal override void SetDataSource(IList list)
        {
            if (FGrid == null)
                CreateGrid();
            FList = list;
            FOrder = Enumerable.Range(0, list == null ? 0 : list.Count).ToArray();
            FSortColumn = null;
            FFocusedRowHandle = GridControl.InvalidRowHandle;
            if (FColumnsChanged)
                BuildColumns();
            FillRows();
            FocusRow(FOrder.Length > 0 ? 0 : GridControl.InvalidRowHandle);
        }

        internal override void RefreshData()
        {
            if (FGrid == null)
                return;
            // When the list's count has changed, RefreshData goes back through SetDataSource,
            // which drops the sort and focuses the first row. DevExpress keeps a column's sort
            // order across RefreshData.
            if (FList != null && FList.Count != FOrder.Length)
                SetDataSource(FList);
            else
            {
                if (FColumnsChanged)
                    BuildColumns();
                FillRows();
            }
        }

        private void CreateGrid()
        {
            FGrid = new DataGridView();
            FGrid.AllowUserToAddRows = false;
            FGrid.AllowUserToDeleteRows = false;
            FGrid.AllowUserToResizeRows = false;
            FGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            FGrid.MultiSelect = false;
            FGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            FGrid.BackgroundColor = SystemColors.Window;
            FGrid.CurrentCellChanged += delegate
            {
                if (!FFilling)
                    FocusRow(FGrid.CurrentCell == null ? GridControl.InvalidRowHandle : FGrid.CurrentCell.RowIndex);
            };
            FGrid.Enter += delegate { GridControl.FocusedView = this; };
            FGrid.CellMouseDown += delegate { GridControl.FocusedView = this; };
            FGrid.CellClick += delegate(object sender, DataGridViewCellEventArgs e)
            {
                if (e.RowIndex >= 0 && e.ColumnIndex >= 0)
                    ToggleCheck(e.RowIndex, (GridColumn)FGrid.Columns[e.ColumnIndex].Tag);
            };
            FGrid.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyData == Keys.Space && FGrid.CurrentCell != null)
                {
                    ToggleCheck(FGrid.CurrentCell.RowIndex, (GridColumn)FGrid.Columns[FGrid.CurrentCell.ColumnIndex].Tag);
                    e.Handled = true;
                }
            };
            FGrid.CellDoubleClick += delegate(object sender, DataGridViewCellEventArgs e)
            {
                if (e.RowIndex >= 0 && DoubleClick != null)
                    DoubleClick(this, EventArgs.Empty);
            };
            FGrid.CellValueChanged += delegate(object sender, DataGridViewCellEventArgs e)
            {
                if (FFilling || e.RowIndex < 0)
                    return;
                SetListValue(FOrder[e.RowIndex], (GridColumn)FGrid.Columns[e.ColumnIndex].Tag, FGrid[e.ColumnIndex, e.RowIndex].Value);
                FGrid.BeginInvoke((MethodInvoker)GridControl.RefreshData);
            };
            FGrid.ColumnHeaderMouseClick += delegate(object sender, DataGridViewCellMouseEventArgs e)
            {
                SortBy((GridColumn)FGrid.Columns[e.ColumnIndex].Tag);
            };
        }

        private void BuildColumns()
        {
            FColumnsChanged = false;
            FFilling = true;
            try
            {
                FGrid.Columns.Clear();
                FGrid.RowHeadersVisible = OptionsView.ShowIndicator;
                FGrid.AllowUserToOrderColumns = OptionsCustomization.AllowColumnMoving;
                FGrid.BorderStyle = BorderStyle == BorderStyles.NoBorder ? System.Windows.Forms.BorderStyle.None : System.Windows.Forms.BorderStyle.FixedSingle;
                // Visible and VisibleIndex are separate settings in this stub. A column with
                // Visible true and VisibleIndex -1 is still shown, and it sorts ahead of the rest.
                // In DevExpress, setting either one updates the other, and a VisibleIndex of -1
                // hides the column.
                foreach (GridColumn column in Columns.Where(c => c.Visible).OrderBy(c => c.VisibleIndex))
                {
                    DataGridViewColumn gridColumn;
                    if (IsCheckColumn(column))
                        gridColumn = new DataGridViewCheckBoxColumn();
                    else
                    {
                        gridColumn = new DataGridViewTextBoxColumn();
                        gridColumn.ReadOnly = !IsEditable(column);
                        if (column.ColumnEdit != null)
                        {
                            gridColumn.DefaultCellStyle.NullValue = column.ColumnEdit.NullText;
                            if (column.ColumnEdit.Appearance.Wraps)
                                gridColumn.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
                        }
                    }
                    gridColumn.Tag = column;
                    gridColumn.HeaderText = string.IsNullOrEmpty(column.Caption) ? column.FieldName : column.Caption;
                    gridColumn.MinimumWidth = Math.Max(2, column.MinWidth);
                    gridColumn.FillWeight = Math.Max(1, Math.Min(column.Width, 1000));
                    gridColumn.SortMode = CanSort(column) ? DataGridViewColumnSortMode.Programmatic : DataGridViewColumnSortMode.NotSortable;
                    if (gridColumn is DataGridViewCheckBoxColumn)
                        gridColumn.ReadOnly = true; // toggled by ToggleCheck
                    FGrid.Columns.Add(gridColumn);
                }
            }
            finally
            {
                FFilling = false;
            }
        }

        private static bool IsCheckColumn(GridColumn column)
        {
            return column.ColumnEdit is RepositoryItemCheckEdit || (column.ColumnEdit == null && column.UnboundType == UnboundColumnType.Boolean);
        }

        private static bool IsEditable(GridColumn column)
        {
            return column.OptionsColumn.AllowEdit && !column.OptionsColumn.ReadOnly && (column.ColumnEdit == null || !column.ColumnEdit.ReadOnly);
        }

        private bool CanSort(GridColumn column)
        {
            DefaultBoolean allow = column.OptionsColumn.AllowSort;
            return allow == DefaultBoolean.True || (allow == DefaultBoolean.Default && OptionsCustomization.AllowSort);
        }

        /// <summary>Writes every shown cell from the data source and puts the grid's current row on the focused row.</summary>
        private void FillRows()
        {
            FFilling = true;
            try
            {
                if (FGrid.Rows.Count != FOrder.Length)
                {
                    FGrid.Rows.Clear();
                    if (FOrder.Length > 0 && FGrid.Columns.Count > 0)
                        FGrid.Rows.Add(FOrder.Length);
                }
                for (int rowHandle = 0; rowHandle < FGrid.Rows.Count; rowHandle++)
                    foreach (DataGridViewColumn gridColumn in FGrid.Columns)
                        FGrid[gridColumn.Index, rowHandle].Value = GetListValue(FOrder[rowHandle], (GridColumn)gridColumn.Tag);
                foreach (DataGridViewColumn gridColumn in FGrid.Columns)
                    gridColumn.HeaderCell.SortGlyphDirection = gridColumn.Tag != FSortColumn ? SortOrder.None
                        : FSortDescending ? SortOrder.Descending : SortOrder.Ascending;
                if (IsValidRowHandle(FFocusedRowHandle) && FFocusedRowHandle < FGrid.Rows.Count)
                    FGrid.CurrentCell = FGrid[FGrid.CurrentCell == null ? 0 : FGrid.CurrentCell.ColumnIndex, FFocusedRowHandle];
            }
            finally
            {
                FFilling = false;
            }
        }

        private void FocusRow(int rowHandle)
        {
            if (rowHandle == FFocusedRowHandle)
                return;
            FFocusedRowHandle = rowHandle;
            if (IsValidRowHandle(rowHandle) && rowHandle < FGrid.Rows.Count && (FGrid.CurrentCell == null || FGrid.CurrentCell.RowIndex != rowHandle))
            {
                FFilling = true;
                FGrid.CurrentCell = FGrid[0, rowHandle];
                FFilling = false;
            }
            if (FocusedRowChanged != null)
                FocusedRowChanged(this, new FocusedRowChangedEventArgs(rowHandle));
            ExpandMasterRow();
        }

        /// <summary>Shows the detail lists of the focused row in the detail views (empty ones when no row is focused).</summary>
        private void ExpandMasterRow()
        {
            IRelationList relations = FList as IRelationList;
            if (relations == null || GridControl == null)
                return;
            int index = GetDataSourceRowIndex(FFocusedRowHandle);
            if (index < 0)
            {
                foreach (GridLevelNode level in GridControl.LevelTree.Nodes)
                    if (level.LevelTemplate != null)
                        level.LevelTemplate.SetDataSource(null);
                return;
            }
            for (int relation = 0; relation < relations.RelationCount; relation++)
            {
                GridLevelNode level = GridControl.FindLevel(relations.GetRelationName(index, relation));
                if (level == null)
                    continue;
                bool empty = relations.IsMasterRowEmpty(index, relation);
                level.LevelTemplate.SetDataSource(empty ? null : relations.GetDetailList(index, relation));
                // MasterRowExpanded is raised here when a master row gets the focus, once for each
                // non-empty relation. DevExpress raises it only when a master row is expanded, by
                // the user or by code.
                if (!empty && MasterRowExpanded != null)
                    MasterRowExpanded(this, new CustomMasterRowEventArgs(FFocusedRowHandle));
            }
        }

        private object GetListValue(int listIndex, GridColumn column)
        {
            object row = FList[listIndex];
            PropertyDescriptor property = TypeDescriptor.GetProperties(row)[column.FieldName];
            object value = property == null ? null : property.GetValue(row);
            if (column.UnboundType == UnboundColumnType.Bound || CustomUnboundColumnData == null)
                return value;
            CustomColumnDataEventArgs e = new CustomColumnDataEventArgs(column, listIndex, value, true);
            CustomUnboundColumnData(this, e);
            return e.Value;
        }

        private void SetListValue(int listIndex, GridColumn column, object value)
        {
            object row = FList[listIndex];
            if (column.UnboundType != UnboundColumnType.Bound)
            {
                if (CustomUnboundColumnData != null)
                    CustomUnboundColumnData(this, new CustomColumnDataEventArgs(column, listIndex, value, false));
                return;
            }
            PropertyDescriptor property = TypeDescriptor.GetProperties(row)[column.FieldName];
            if (property != null && !property.IsReadOnly)
                property.SetValue(row, value == null || property.PropertyType.IsInstanceOfType(value) ? value : property.Converter.ConvertFrom(value));
        }

        private void ToggleCheck(int rowHandle, GridColumn column)
        {
            if (!IsCheckColumn(column) || !IsEditable(column) || !IsValidRowHandle(rowHandle))
                return;
            int listIndex = FOrder[rowHandle];
            object old = GetListValue(listIndex, column);
            bool value = !(old is bool && (bool)old);
            RepositoryItemCheckEdit checkEdit = column.ColumnEdit as RepositoryItemCheckEdit;
            if (checkEdit != null)
                using (CheckEdit editor = new CheckEdit(checkEdit, !value))
                    editor.Checked = value;
            SetListValue(listIndex, column, value);
            GridControl.RefreshData();
        }

        private void SortBy(GridColumn column)
        {
            if (FList == null || !CanSort(column))
                return;
            FSortDescending = column == FSortColumn && !FSortDescending;
            FSortColumn = column;
            int focusedIndex = GetDataSourceRowIndex(FFocusedRowHandle);
            object[] keys = Enumerable.Range(0, FList.Count).Select(i => GetListValue(i, column)).ToArray();
            IComparer<object> comparer = Comparer<object>.Create(Comparer.Default.Compare);
            FOrder = (FSortDescending ? FOrder.OrderByDescending(i => keys[i], comparer) : FOrder.OrderBy(i => keys[i], comparer)).ToArray();
            if (focusedIndex >= 0)
                FFocusedRowHandle = Array.IndexOf(FOrder, focusedIndex);
            FillRows();
        }
    }
}
