// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in AddIn.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DevExpress.XtraEditors.Popup
{
    /// <summary>
    /// The popup window of a PopupBaseEdit: borderless, of CalcFormSizeCore's size, shown below the editor without
    /// taking the focus. ResultValue is what ClosePopup hands to the editor.
    /// </summary>
    public class PopupBaseForm : Form
    {
        private readonly PopupBaseEdit FOwnerEdit;

        public PopupBaseForm(PopupBaseEdit ownerEdit)
        {
            FOwnerEdit = ownerEdit;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Padding = new Padding(1);
            BackColor = SystemColors.ControlDark;
        }

        public PopupBaseEdit OwnerEdit
        {
            get { return FOwnerEdit; }
        }

        public virtual object ResultValue
        {
            get { return null; }
        }

        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }

        protected virtual Size CalcFormSizeCore()
        {
            return new Size(FOwnerEdit.Width, 200);
        }

        public void ClosePopup()
        {
            FOwnerEdit.ClosePopup();
        }

        internal virtual void ShowPopupForm()
        {
            if (Owner == null)
                Owner = FOwnerEdit.FindForm();
            Bounds = new Rectangle(FOwnerEdit.PointToScreen(new Point(0, FOwnerEdit.Height)), CalcFormSizeCore());
            Show();
        }

        protected override void OnDeactivate(EventArgs e)
        {
            base.OnDeactivate(e);
            FOwnerEdit.ClosePopupWhenFocusLeft();
        }
    }
}
