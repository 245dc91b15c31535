// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in AddIn.
using DevExpress.XtraEditors.Controls;

namespace DevExpress.XtraEditors.Repository
{
    /// <summary>The settings of a PopupBaseEdit: its buttons (a Combo button opens or cancels the popup, a Close button closes it).</summary>
    public class RepositoryItemPopupBase : RepositoryItemTextEdit
    {
        public RepositoryItemPopupBase()
        {
            Buttons = new EditorButtonCollection(this);
        }

        public EditorButtonCollection Buttons { get; }

        /// <summary>Whether a Close button cancels the popup (true) or closes it accepting its value (false).</summary>
        protected internal virtual bool CancelPopupInputOnButtonClose
        {
            get { return false; }
        }
    }
}
