// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in AddIn.
using System.Windows.Forms;

namespace DevExpress.XtraEditors
{
    /// <summary>The items of a ListBoxControl.</summary>
    public class ListBoxItemCollection
    {
        private readonly ListBox FOwner;

        internal ListBoxItemCollection(ListBox owner)
        {
            FOwner = owner;
        }

        public int Count
        {
            get { return FOwner.Items.Count; }
        }

        public int Add(object item)
        {
            return FOwner.Items.Add(item);
        }

        public void Clear()
        {
            FOwner.Items.Clear();
        }

        public void BeginUpdate()
        {
            FOwner.BeginUpdate();
        }

        public void EndUpdate()
        {
            FOwner.EndUpdate();
        }
    }
}
