// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in AddIn.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DevExpress.XtraEditors.Popup
{
    /// <summary>The popup list of a ComboBoxEdit: a click on an item closes it with that item.</summary>
    internal class ComboBoxPopupForm : PopupBaseForm
    {
        private readonly ListBoxControl FList = new ListBoxControl();

        public ComboBoxPopupForm(ComboBoxEdit ownerEdit)
            : base(ownerEdit)
        {
            FList.Dock = DockStyle.Fill;
            FList.MouseDown += delegate(object sender, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left && FList.SelectedIndex >= 0)
                    ClosePopup();
            };
            Controls.Add(FList);
        }

        public override object ResultValue
        {
            get { return FList.SelectedIndex >= 0 ? FList.SelectedItem : OwnerEdit.EditValue; }
        }

        internal override void ShowPopupForm()
        {
            ComboBoxEdit edit = (ComboBoxEdit)OwnerEdit;
            FList.Items.BeginUpdate();
            FList.Items.Clear();
            foreach (object item in edit.Properties.Items)
                FList.Items.Add(item);
            FList.Items.EndUpdate();
            FList.SelectedIndex = edit.SelectedIndex;
            base.ShowPopupForm();
        }

        protected override Size CalcFormSizeCore()
        {
            // This stub shows at most 12 rows, unlike DevExpress, which uses DropDownRows (7 by
            // default).
            return new Size(OwnerEdit.Width, Math.Max(1, Math.Min(FList.Items.Count, 12)) * FList.ItemHeight + 4);
        }

        internal void MoveSelection(int delta)
        {
            int index = FList.SelectedIndex + delta;
            if (index >= 0 && index < FList.Items.Count)
                FList.SelectedIndex = index;
        }
    }
}
