// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in AddIn.
using System.Drawing;
using System.Windows.Forms;

namespace DevExpress.XtraEditors
{
    /// <summary>A list box; with HotTrackItems the item under the mouse is selected. A mouse press selects the item under it before MouseDown is raised.</summary>
    public class ListBoxControl : ListBox
    {
        private readonly ListBoxItemCollection FItems;

        public ListBoxControl()
        {
            FItems = new ListBoxItemCollection(this);
            IntegralHeight = false;
            BorderStyle = BorderStyle.None;
            BackColor = SystemColors.Window;
        }

        public bool HotTrackItems { get; set; }

        public new ListBoxItemCollection Items
        {
            get { return FItems; }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int index = IndexFromPoint(e.Location);
            if (HotTrackItems && index >= 0 && index != SelectedIndex)
                SelectedIndex = index;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            int index = IndexFromPoint(e.Location);
            if (index >= 0)
                SelectedIndex = index;
            base.OnMouseDown(e);
        }
    }
}
