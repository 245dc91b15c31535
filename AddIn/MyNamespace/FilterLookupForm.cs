/*
 * Shows the lookup objects of a FilterEdit in a list box narrowed by the text typed in the editor,
 * and hands the chosen object back to it. SetFilter caches the owner's LookupObjects with their
 * display texts and rebuilds the list from that cache. Each list entry remembers the position of
 * its object in the source list. Keyboard input arrives from the editor through ProcessKey and
 * mouse input from the list box. Both end in AcceptSelectedItem, which closes the popup and
 * assigns FilterEdit.SelectedObject.
 */
namespace MyNamespace
{
    using System;
    using System.Collections.Generic;
    using DevExpress.XtraEditors.Popup;
    using DevExpress.XtraEditors;
    using DevExpress.XtraEditors.Repository;
    using System.Drawing;
    using DevExpress.XtraEditors.ViewInfo;
    using System.Windows.Forms;
    using System.Collections;

    public class FilterLookupForm : PopupBaseForm
    {
        public FilterLookupForm(PopupBaseEdit ownerEdit)
            : base(ownerEdit)
        {
            FListControl = new ListBoxControl();
            FListControl.Dock = DockStyle.Fill;
            FListControl.HotTrackItems = true;
            FListControl.MouseDown += new MouseEventHandler(FListControl_MouseDown);
            Controls.Add(FListControl);
            // Fills the list right away, so a new popup opens already filtered by whatever text
            // the editor holds.
            SetFilter(OwnerEdit.FilterText);
        }

        /// <summary>
        /// A list entry that keeps the index of its object in the unfiltered source. For texts
        /// Apple, Banana, Cherry and the filter "an", Banana is shown at list position 0 but
        /// carries ListIndex 1.
        /// </summary>
        private class LookupItem
        {
            public int ListIndex;
            public string DisplayText;

            public LookupItem(int listIndex, string displayText)
            {
                ListIndex = listIndex;
                DisplayText = displayText;
            }

            public override string ToString()
            {
                return DisplayText;
            }
        }

        private ListBoxControl FListControl;

        void FListControl_MouseDown(object sender, MouseEventArgs e)
        {
            // A single left press accepts the item under the cursor, and hot tracking has already
            // made it the selection.
            if (e.Button == MouseButtons.Left)
                AcceptSelectedItem();
        }

        public ListBoxControl ListControl
        {
            get { return FListControl; }
        }

        protected override Size CalcFormSizeCore()
        {
            return new Size(OwnerEdit.Width, 200);
        }

        public override object ResultValue
        {
            get
            {
                return null;
            }
        }

        public new FilterEdit OwnerEdit
        {
            get { return (FilterEdit)base.OwnerEdit; }
        }

        #region ProcessKey

        /// <summary>
        /// Clamps to the list bounds. With three items and index 2, moving by +1 gives 3, which is
        /// clamped back to 2. With an empty list, the result is -1, so no selection is made.
        /// </summary>
        private void MoveSelectedIndex(int delta)
        {
            int index = FListControl.SelectedIndex + delta;
            if (index < 0)
                index = 0;
            if (index >= FListControl.Items.Count)
                index = FListControl.Items.Count - 1;
            FListControl.SelectedIndex = index;
        }

        public bool ProcessKey(KeyEventArgs e)
        {
            switch (e.KeyData)
            {
                case Keys.Down:
                    MoveSelectedIndex(1);
                    break;
                case Keys.Up:
                    MoveSelectedIndex(-1);
                    break;
                case Keys.Enter:
                    // Enter counts as handled only when an item was actually accepted.
                    if (!AcceptSelectedItem())
                        return false;
                    break;
                default:
                    return false;
            }
            return true;
        }

        private bool AcceptSelectedItem()
        {
            // Guards against an empty list or no selection.
            if (FListControl.SelectedIndex < 0 || FListControl.SelectedIndex >= FListControl.Items.Count)
                return false;
            LookupItem item = (LookupItem)FListControl.SelectedItem;
            // Maps back through ListIndex, because list positions differ from source positions
            // once filtered.
            object result = FLookupObjects[item.ListIndex];
            // Closing comes before the assignment. GetDisplayText returns the typed filter text
            // whenever the owner reports the popup as open.
            ClosePopup();
            OwnerEdit.SelectedObject = result;
            return true;
        }

        #endregion

        /// <summary>
        /// Cached reference to the owner's list. FDisplayTexts holds the display text for each
        /// element at the same index, and FFilterText is the last filter applied.
        /// </summary>
        private IList FLookupObjects;
        private string[] FDisplayTexts;
        private string FFilterText;

        private static bool IsTextSatisfyFilterCriteria(string text, string filter)
        {
            // A null or empty filter matches everything. Otherwise the match is a case-insensitive
            // substring search in the current culture, and a null text never matches; for example,
            // "ban" matches "Banana".
            return string.IsNullOrEmpty(filter) || (text != null && text.IndexOf(filter, 0, StringComparison.CurrentCultureIgnoreCase) >= 0);
        }

        public void SetFilter(string filter)
        {
            // The cache is keyed on the list reference, so display texts are recomputed only when
            // a different list object is assigned. With the same list and the same filter, nothing
            // changes.
            bool updateCachedLookupObjects = !ReferenceEquals(FLookupObjects, OwnerEdit.Properties.LookupObjects);
            if (!updateCachedLookupObjects && (filter == FFilterText))
                return;

            if (updateCachedLookupObjects)
            {
                FLookupObjects = OwnerEdit.Properties.LookupObjects;
                if (FLookupObjects == null)
                    FDisplayTexts = null;
                else
                {
                    FDisplayTexts = new string[FLookupObjects.Count];
                    for (int i = 0; i < FDisplayTexts.Length; i++)
                        FDisplayTexts[i] = OwnerEdit.Properties.OnGetItemDisplayText(FLookupObjects[i]);
                }
            }

            FFilterText = filter;

            FListControl.Items.BeginUpdate();
            try
            {
                FListControl.Items.Clear();
                // A null source list leaves the list box empty. The return still passes through
                // finally, so EndUpdate runs.
                if (FDisplayTexts == null)
                    return;
                int lookupObjectsListIndex = -1;
                // An exact, case-sensitive match against a display text is searched for, and the
                // first one found wins. Filter text equal to NullText skips this search.
                if (filter != OwnerEdit.Properties.NullText)
                    for (int i = 0; i < FDisplayTexts.Length; i++)
                    {
                        string lookupObjectText = FDisplayTexts[i];
                        if (lookupObjectText == filter)
                        {
                            lookupObjectsListIndex = i;
                            break;
                        }
                    }
                int selectedIndex = -1;
                for (int i = 0; i < FDisplayTexts.Length; i++)
                {
                    string lookupObjectText = FDisplayTexts[i];
                    // An exact match or the NullText filter shows every item. Otherwise only
                    // substring matches are shown. With Apple, Banana, Cherry and the filter
                    // "Banana", all three are listed and Banana is selected. With "an", only
                    // Banana is listed.
                    if ((lookupObjectsListIndex != -1) || (filter == OwnerEdit.Properties.NullText) ||
                        IsTextSatisfyFilterCriteria(lookupObjectText, filter))
                        FListControl.Items.Add(new LookupItem(i, lookupObjectText));
                    // Records the list position just added. When there is an exact match, every
                    // item is added, so this is i.
                    if (lookupObjectsListIndex == i)
                        selectedIndex = FListControl.Items.Count - 1;
                }
                // Without an exact match, the first listed item is selected so that Enter has a
                // target.
                if (FListControl.Items.Count > 0)
                    FListControl.SelectedIndex = (selectedIndex >= 0) ? selectedIndex : 0;
            }
            finally
            {
                FListControl.Items.EndUpdate();
            }
        }
    }
}
