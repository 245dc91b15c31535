/*
 * Builds a two-level master-detail data source for a grid of duplicate groups. TopLevelList holds
 * one TopLevelRow per group of repeated objects, and each row holds one SecondLevelRow per tree in
 * its group. The rows are exposed to the grid through IRelationList as a single "SecondLevel"
 * relation. Changes to the etalon choice or to the commit flag pass from SecondLevelRow to
 * TopLevelRow to TopLevelList, which raises its Change event. PrepareGroupsForCommitting gives
 * each flagged group without an etalon an automatic one, so it belongs before ToKeyValuePairs.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using Sydaza.ObnoDex.Runtime;
using DuplicateAnalyzeClassLibrary;

namespace DuplicateAnalyze
{
    public class TopLevelRow
    {
        /// <summary>
        /// One string per navigation path, read from the group's first tree and exposed through
        /// Values as the row's column values.
        /// </summary>
        readonly string[] FStrings;

        private bool FIsToCommit;

        public DataTreeList Group = new DataTreeList();
        public List<SecondLevelRow> SecondLevel = new List<SecondLevelRow>();

        public DataTree EtalonTree;

        private readonly DataSession FSession;
        private readonly List<NavigationPath> FPaths;
        private readonly string FObjectViewName;
        private readonly TopLevelList FOwnerList;

        public TopLevelRow(DataTreeList group, List<NavigationPath> paths, DataSession session, string objectViewName, TopLevelList owner)
        {
            Group = group;
            FPaths = paths;
            FSession = session;
            FObjectViewName = objectViewName;
            FIsToCommit = false;
            FOwnerList = owner;

            var strings = new List<string>();

            foreach (NavigationPath path in FPaths)
            {
                // Reads group[0], so a group must hold at least one tree; the whole group shows
                // its first member's values.
                strings.Add(path.GetStrings(group[0]));
            }

            FStrings = strings.ToArray();

            foreach (DataTree tree in Group)
            {
                // Every detail row starts as non-etalon; the choice is made later by SetEtalon or
                // through IsEtalon.
                SecondLevel.Add(new SecondLevelRow(tree, FObjectViewName, false, this));
            }
        }

        public bool IsToCommit
        {
            get { return FIsToCommit; }
            set
            {
                FIsToCommit = value;
                // Raises the owner list's Change event on every assignment, even when the value is
                // unchanged.
                OnChange();
            }
        }

        public string[] Values
        {
            get { return FStrings; }
        }

        public void OnChange()
        {
            FOwnerList.OnChange();
        }

        public void SetEtalon(int index)
        {
            // An index past the end is ignored. A negative index falls through and clears every
            // row, which leaves EtalonTree null if one was set.
            if (index >= SecondLevel.Count)
                return;

            for (int i = 0; i < SecondLevel.Count; i++)
            {
                if (i == index)
                {
                    SecondLevel[i].IsEtalon = true;
                    EtalonTree = SecondLevel[i].DataTree;
                }
                else
                {
                    SecondLevel[i].IsEtalon = false;
                }
            }
        }

        /// <summary>
        /// Chooses an etalon automatically only when none is set yet. It returns false without
        /// changes if one exists, and true after asking DuplicateAnalyzer.GetEtalon for the group.
        /// </summary>
        public bool SetEtalon()
        {
            if (EtalonTree != null)
                return false;
            EtalonTree = DuplicateAnalyzer.GetEtalon(FSession, Group);

            foreach (var item in SecondLevel)
            {
                // Rows are matched by the Data reference. Setting IsEtalon also reassigns
                // EtalonTree to this row's DataTree and clears the other rows' flags.
                if (item.DataTree.Data == EtalonTree.Data)
                {
                    item.IsEtalon = true;
                }
            }

            return true;
        }


        /// <summary>
        /// Fills display texts lazily for rows that have none and reports whether any was filled,
        /// so the caller can refresh only when something changed.
        /// </summary>
        public bool SetDisplayTexts()
        {
            bool changed = false;
            foreach (var item in SecondLevel)
            {
                if (item.DisplayText == null)
                {
                    item.SetDisplayText();
                    changed = true;
                }
            }

            return changed;
        }
    }

    public class TopLevelList : List<TopLevelRow>, IRelationList
    {
        int IRelationList.RelationCount
        {
            get { return 1; }
        }

        string IRelationList.GetRelationName(int index, int relationIndex)
        {
            // The int.MinValue index gets an empty name; every other row has the one relation.
            return index == int.MinValue ? "" : "SecondLevel";
        }

        System.Collections.IList IRelationList.GetDetailList(int index, int relationIndex)
        {
            return this[index].SecondLevel;
        }

        bool IRelationList.IsMasterRowEmpty(int index, int relationIndex)
        {
            return false;
        }

        public void FillValues(List<DataTreeList> repeatedObjects, List<NavigationPath> paths, DataSession session, string objectViewName, ExecutionProgressHandler progress)
        {
            progress(0);

            int i = 0;
            foreach (var item in repeatedObjects)
            {
                i++;
                // Progress is reported before each row is built. With 4 groups it reports 0, then
                // 25, 50, 75 and 100. An empty list reports only 0.
                progress(i * 100 / repeatedObjects.Count);
                Add(new TopLevelRow(item, paths, session, objectViewName, this));
            }
        }

        public List<KeyValuePair<DataTree, DataTreeList>> ToKeyValuePairs()
        {
            var result = new List<KeyValuePair<DataTree, DataTreeList>>();

            foreach (var item in this)
            {
                if (item.IsToCommit)
                {
                    // Each flagged group's etalon is paired with the full group, which still
                    // contains the etalon itself.
                    result.Add(new KeyValuePair<DataTree, DataTreeList>(item.EtalonTree, item.Group));
                }
            }

            return result;
        }

        public void PrepareGroupsForCommitting(ExecutionProgressHandler progress)
        {
            for (int i = 0; i < this.Count; i++)
            {
                var item = this[i];
                if (item.IsToCommit)
                {
                    item.SetEtalon();
                }
                // Progress is reported after each item, with i counted from zero. With 4 groups it
                // reports 0, 25, 50 and 75, so 100 is never reached here.
                progress(i * 100 / this.Count);
            }
        }

        public event EventHandler Change;

        public void OnChange()
        {
            // Copying to a local keeps the handler from turning null between the check and the
            // call.
            EventHandler handler = Change;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }

    public class SecondLevelRow
    {
        private bool FIsEtalon;
        private string FDisplayText;
        public DataTree DataTree;
        public readonly TopLevelRow ParentTopLevelRow;
        private readonly string FViewName;

        public SecondLevelRow(DataTree tree, string viewName, bool isEtalon, TopLevelRow row)
        {
            FViewName = viewName;
            ParentTopLevelRow = row;
            DataTree = tree;
            FIsEtalon = isEtalon;
        }

        public bool IsEtalon
        {
            get { return FIsEtalon; }
            set
            {
                if (value == FIsEtalon)
                    return;

                // The parent's EtalonTree follows this flag: it points at this tree when the flag
                // is set and is cleared when it is unset.
                ParentTopLevelRow.EtalonTree = value ? DataTree : null;
                FIsEtalon = value;

                foreach (var item in ParentTopLevelRow.SecondLevel)
                {
                    // Writes the field rather than the property, so siblings neither reset
                    // EtalonTree nor raise extra Change events.
                    if (item != this)
                        item.FIsEtalon = false;
                }
                OnChange();
            }
        }

        public string DisplayText
        {
            get { return FDisplayText; }
        }

        public void SetDisplayText()
        {
            try
            {
                // Falls back to the "default" view if the named view throws; an exception from the
                // fallback propagates.
                FDisplayText = DataTree.Data.GetView(FViewName);
            }
            catch
            {
                FDisplayText = DataTree.Data.GetView("default");
            }
        }

        public void OnChange()
        {
            ParentTopLevelRow.OnChange();
        }
    }
}
