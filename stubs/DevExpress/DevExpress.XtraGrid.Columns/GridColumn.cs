// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in AddIn.
using System.ComponentModel;
using DevExpress.Data;
using DevExpress.XtraEditors.Repository;

namespace DevExpress.XtraGrid.Columns
{
    /// <summary>
    /// A grid column. Shown when Visible, in VisibleIndex order; Width and MinWidth share out the grid's width.
    /// Its cells show check boxes when ColumnEdit is a RepositoryItemCheckEdit (or, without ColumnEdit, when the column is
    /// unbound Boolean), otherwise text (ColumnEdit.NullText for null). Read at binding and at GridControl.EndUpdate.
    /// </summary>
    public class GridColumn : Component
    {
        public string Name { get; set; }
        public string FieldName { get; set; } = "";
        public string Caption { get; set; } = "";
        public object Tag { get; set; }
        public RepositoryItem ColumnEdit { get; set; }
        public UnboundColumnType UnboundType { get; set; }
        /// <summary>
        /// Independent of VisibleIndex in this stub; in DevExpress, a VisibleIndex of -1 means
        /// hidden.
        /// </summary>
        public bool Visible { get; set; }
        public int VisibleIndex { get; set; } = -1;
        public int Width { get; set; } = 75;
        public int MinWidth { get; set; } = 20;
        public OptionsColumn OptionsColumn { get; } = new OptionsColumn();
        public OptionsColumnFilter OptionsFilter { get; } = new OptionsColumnFilter();
    }
}
