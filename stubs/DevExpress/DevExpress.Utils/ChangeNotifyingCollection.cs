// Stand-in for the DevExpress WinForms controls (commercial, not to be had here), written from the callers in AddIn.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DevExpress.Utils
{
    /// <summary>A collection that tells its owner of every change (AddRange: once).</summary>
    public class ChangeNotifyingCollection<T> : Collection<T>
    {
        private readonly Action FChanged;

        internal ChangeNotifyingCollection(Action changed)
        {
            FChanged = changed;
        }

        public void AddRange(IEnumerable<T> items)
        {
            foreach (T item in items)
                Items.Add(item);
            FChanged();
        }

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            FChanged();
        }

        protected override void RemoveItem(int index)
        {
            base.RemoveItem(index);
            FChanged();
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            FChanged();
        }
    }
}
