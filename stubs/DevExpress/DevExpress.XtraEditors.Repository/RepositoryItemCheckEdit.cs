// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in AddIn.
using System;
using DevExpress.XtraEditors.Controls;

namespace DevExpress.XtraEditors.Repository
{
    /// <summary>A check box editor; in a grid column, CheckedChanged comes from the cell's CheckEdit when the user toggles it.</summary>
    public class RepositoryItemCheckEdit : RepositoryItem
    {
        public CheckStyles CheckStyle { get; set; }

        public event EventHandler CheckedChanged;

        internal void RaiseCheckedChanged(CheckEdit edit)
        {
            if (CheckedChanged != null)
                CheckedChanged(edit, EventArgs.Empty);
        }
    }
}
