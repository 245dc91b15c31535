// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in AddIn.
using DevExpress.XtraEditors.Repository;

namespace DevExpress.XtraEditors
{
    /// <summary>
    /// A check editor. The grid makes one for a check cell that the user toggles, with the column's repository item,
    /// so that RepositoryItemCheckEdit.CheckedChanged comes with the editor (and its new Checked) as sender.
    /// </summary>
    public class CheckEdit : BaseEdit
    {
        public CheckEdit()
        {
        }

        internal CheckEdit(RepositoryItemCheckEdit properties, bool isChecked)
        {
            SetProperties(properties);
            EditValue = isChecked;
        }

        public bool Checked
        {
            get { return EditValue is bool && (bool)EditValue; }
            set
            {
                if (value == Checked)
                    return;
                EditValue = value;
                ((RepositoryItemCheckEdit)Properties).RaiseCheckedChanged(this);
            }
        }
    }
}
