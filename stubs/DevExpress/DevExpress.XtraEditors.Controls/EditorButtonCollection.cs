// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in 002_AddIn.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DevExpress.XtraEditors.Repository;

namespace DevExpress.XtraEditors.Controls
{
    /// <summary>The buttons of a popup editor; a change lays the owner editor out again.</summary>
    public class EditorButtonCollection : Collection<EditorButton>
    {
        private readonly RepositoryItem FOwner;

        internal EditorButtonCollection(RepositoryItem owner)
        {
            FOwner = owner;
        }

        public void AddRange(IEnumerable<EditorButton> buttons)
        {
            foreach (EditorButton button in buttons)
                Items.Add(button);
            FOwner.OnChanged();
        }

        protected override void InsertItem(int index, EditorButton item)
        {
            base.InsertItem(index, item);
            FOwner.OnChanged();
        }

        protected override void RemoveItem(int index)
        {
            base.RemoveItem(index);
            FOwner.OnChanged();
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            FOwner.OnChanged();
        }
    }
}
