// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in AddIn.
using System;
using DevExpress.Utils;

namespace DevExpress.XtraGrid.Columns
{
    /// <summary>The columns of a view; a change is laid out at the next binding or GridControl.EndUpdate.</summary>
    public class GridColumnCollection : ChangeNotifyingCollection<GridColumn>
    {
        internal GridColumnCollection(Action changed)
            : base(changed)
        {
        }
    }
}
