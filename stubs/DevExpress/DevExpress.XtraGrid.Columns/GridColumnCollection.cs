// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in 002_AddIn.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DevExpress.XtraGrid.Columns
{
    /// <summary>The columns of a view; a change is laid out at the next binding or GridControl.EndUpdate.</summary>
    public class GridColumnCollection : Collection<GridColumn>
    {
        private readonly Action FChanged;

        internal GridColumnCollection(Action changed)
        {
            FChanged = changed;
        }

        public void AddRange(IEnumerable<GridColumn> columns)
        {
            foreach (GridColumn column in columns)
                Add(column);
        }

        protected override void InsertItem(int index, GridColumn item)
        {
            base.InsertItem(index, item);
            FChanged();
        }

        protected override void RemoveItem(int index)
        {
            base.RemoveItem(index);
            FChanged();
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            FChanged();
        }
    }
}
