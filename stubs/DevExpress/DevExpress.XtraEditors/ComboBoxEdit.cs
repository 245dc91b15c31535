// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in AddIn.
using System.Windows.Forms;
using DevExpress.XtraEditors.Popup;
using DevExpress.XtraEditors.Repository;

namespace DevExpress.XtraEditors
{
    /// <summary>
    /// A text editor whose popup lists Properties.Items; picking one makes it EditValue. A typed text is the EditValue
    /// as well, so SelectedIndex (the index of EditValue among the items) is -1 for a text that is no item.
    /// </summary>
    public class ComboBoxEdit : PopupBaseEdit
    {
        public new RepositoryItemComboBox Properties
        {
            get { return (RepositoryItemComboBox)base.Properties; }
        }

        public int SelectedIndex
        {
            get { return Properties.Items.IndexOf(EditValue); }
            set { EditValue = value >= 0 && value < Properties.Items.Count ? Properties.Items[value] : null; }
        }

        protected override PopupBaseForm CreatePopupForm()
        {
            return new ComboBoxPopupForm(this);
        }

        protected override void OnEditorKeyDown(KeyEventArgs e)
        {
            if (IsPopupOpen && (e.KeyData == Keys.Up || e.KeyData == Keys.Down))
            {
                ((ComboBoxPopupForm)PopupForm).MoveSelection(e.KeyData == Keys.Up ? -1 : 1);
                e.Handled = true;
            }
            else
                base.OnEditorKeyDown(e);
        }
    }
}
