// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in AddIn.
using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Mask;

namespace DevExpress.XtraEditors
{
    /// <summary>
    /// A text editor over a text box (MaskBox). The box shows Properties.GetDisplayText(EditValue); what the user types
    /// goes to OnMaskBox_ValueChanged (by default into EditValue), the keys to OnEditorKeyDown (by default the editor's KeyDown).
    /// </summary>
    public class TextEdit : BaseEdit
    {
        private readonly TextBoxMaskBox FMaskBox;
        private bool FSettingText;
        private bool FTyping;

        public TextEdit()
        {
            FMaskBox = new TextBoxMaskBox();
            FMaskBox.Dock = DockStyle.Fill;
            FMaskBox.TextChanged += MaskBoxTextChanged;
            FMaskBox.KeyDown += MaskBoxKeyDown;
            Controls.Add(FMaskBox);
            Size = new Size(100, FMaskBox.PreferredHeight);
        }

        public TextBoxMaskBox MaskBox
        {
            get { return FMaskBox; }
        }

        /// <summary>The text shown; setting it sets EditValue.</summary>
        public override string Text
        {
            get { return FMaskBox == null ? "" : FMaskBox.Text; }
            set { EditValue = value; }
        }

        internal override void UpdateDisplay()
        {
            if (FMaskBox == null || FTyping)
                return;
            FMaskBox.BorderStyle = Properties.BorderStyle == BorderStyles.NoBorder ? BorderStyle.None : BorderStyle.Fixed3D;
            FSettingText = true;
            try
            {
                FMaskBox.Text = Properties.GetDisplayText(null, EditValue) ?? "";
            }
            finally
            {
                FSettingText = false;
            }
        }

        private void MaskBoxTextChanged(object sender, EventArgs e)
        {
            if (!FSettingText)
                OnMaskBox_ValueChanged(sender, e);
        }

        /// <summary>The user changed the text.</summary>
        protected virtual void OnMaskBox_ValueChanged(object sender, EventArgs e)
        {
            FTyping = true;
            try
            {
                EditValue = FMaskBox.Text;
            }
            finally
            {
                FTyping = false;
            }
        }

        private void MaskBoxKeyDown(object sender, KeyEventArgs e)
        {
            OnEditorKeyDown(e);
            if (e.Handled)
                e.SuppressKeyPress = true;
        }

        protected virtual void OnEditorKeyDown(KeyEventArgs e)
        {
            OnKeyDown(e);
        }
    }
}
