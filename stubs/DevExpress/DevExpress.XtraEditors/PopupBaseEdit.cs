// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in AddIn.
using System.Collections.Generic;
using System.Windows.Forms;
using DevExpress.Utils.Win;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Popup;
using DevExpress.XtraEditors.Repository;

namespace DevExpress.XtraEditors
{
    /// <summary>
    /// A text editor with buttons (Properties.Buttons) and a popup form (CreatePopupForm, made at the first ShowPopup)
    /// opened below it; the text box keeps the focus while the popup is open.
    /// ClosePopup hides the popup and hands its ResultValue to AcceptPopupValue (by default into EditValue); CancelPopup
    /// only hides it. Either way the text box shows EditValue again. Keys: Escape cancels, Enter closes, F4 and Alt+Down
    /// open or cancel. When the focus leaves both the editor and its popup, IPopupControl.ClosePopup is called.
    /// </summary>
    public class PopupBaseEdit : TextEdit, IPopupControl
    {
        private readonly List<Button> FButtons = new List<Button>();
        private PopupBaseForm FPopupForm;
        private bool FPopupOpen;

        public PopupBaseEdit()
        {
            MaskBox.LostFocus += delegate { ClosePopupWhenFocusLeft(); };
        }

        public new RepositoryItemPopupBase Properties
        {
            get { return (RepositoryItemPopupBase)base.Properties; }
        }

        public bool IsPopupOpen
        {
            get { return FPopupOpen; }
        }

        protected PopupBaseForm PopupForm
        {
            get { return FPopupForm; }
        }

        protected virtual PopupBaseForm CreatePopupForm()
        {
            return null;
        }

        public virtual void ShowPopup()
        {
            if (FPopupOpen)
                return;
            if (FPopupForm == null)
                FPopupForm = CreatePopupForm();
            if (FPopupForm == null)
                return;
            FPopupOpen = true;
            FPopupForm.ShowPopupForm();
            MaskBox.Focus();
        }

        public virtual void ClosePopup()
        {
            if (!FPopupOpen)
                return;
            object value = FPopupForm.ResultValue;
            HidePopup();
            AcceptPopupValue(value);
        }

        public void CancelPopup()
        {
            if (FPopupOpen)
                HidePopup();
        }

        protected virtual void AcceptPopupValue(object val)
        {
            EditValue = val;
        }

        private void HidePopup()
        {
            bool refocus = FPopupForm.ContainsFocus;
            FPopupOpen = false;
            FPopupForm.Hide();
            UpdateDisplay();
            if (refocus)
                MaskBox.Focus();
        }

        internal void ClosePopupWhenFocusLeft()
        {
            if (!FPopupOpen || !IsHandleCreated)
                return;
            BeginInvoke((MethodInvoker)delegate
            {
                if (FPopupOpen && !ContainsFocus && !FPopupForm.ContainsFocus)
                    ((IPopupControl)this).ClosePopup();
            });
        }

        protected override void OnEditorKeyDown(KeyEventArgs e)
        {
            if (FPopupOpen && (e.KeyData == Keys.Escape || e.KeyData == Keys.Enter))
            {
                if (e.KeyData == Keys.Escape)
                    CancelPopup();
                else
                    ClosePopup();
                e.Handled = true;
            }
            else if (e.KeyData == Keys.F4 || e.KeyData == (Keys.Alt | Keys.Down))
            {
                if (FPopupOpen)
                    CancelPopup();
                else
                    ShowPopup();
                e.Handled = true;
            }
            else
                base.OnEditorKeyDown(e);
        }

        internal override void OnPropertiesChanged()
        {
            base.OnPropertiesChanged();
            UpdateButtons();
        }

        protected override void OnCreateControl()
        {
            base.OnCreateControl();
            UpdateButtons();
        }

        private void UpdateButtons()
        {
            foreach (Button button in FButtons)
            {
                Controls.Remove(button);
                button.Dispose();
            }
            FButtons.Clear();
            foreach (EditorButton editorButton in Properties.Buttons)
            {
                if (!editorButton.Visible)
                    continue;
                EditorButton clicked = editorButton;
                Button button = new Button();
                // Only the Close kind gets its own look, a "×" caption; every other visible button
                // is painted as a combo arrow whatever its Kind, whereas DevExpress draws its own
                // glyph for each ButtonPredefines kind.
                if (editorButton.Kind == ButtonPredefines.Close)
                    button.Text = "×";
                else
                    button.Paint += delegate(object sender, PaintEventArgs e) { ControlPaint.DrawComboButton(e.Graphics, ((Control)sender).ClientRectangle, ButtonState.Flat); };
                button.Width = 22;
                button.Dock = editorButton.IsLeft ? DockStyle.Left : DockStyle.Right;
                button.TabStop = false;
                button.Click += delegate { OnButtonClick(clicked); };
                FButtons.Add(button);
                Controls.Add(button);
            }
        }

        private void OnButtonClick(EditorButton button)
        {
            MaskBox.Focus();
            if (button.Kind == ButtonPredefines.Close)
            {
                if (Properties.CancelPopupInputOnButtonClose)
                    CancelPopup();
                else
                    ClosePopup();
            }
            else if (FPopupOpen)
                CancelPopup();
            else
                ShowPopup();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && FPopupForm != null)
                FPopupForm.Dispose();
            base.Dispose(disposing);
        }
    }
}
