/*
 * Finds groups of duplicate data objects and picks a reference object for each group.
 * LoadGroupedDataObjects queries all objects of the criteria's class using a load plan built from
 * the criteria, then GroupDataObjects builds a DataTree per object. It buckets the trees by key
 * string, splits each bucket again by DataTree equality, and returns only groups with two or more
 * members. GetEtalon is called separately on a returned group: it ranks members by filled
 * properties, then by external links, using GetEtalonByRatios to narrow ties in both rounds.
 * Progress goes to the supplied delegate, with one half for each grouping phase.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using Sydaza.ObnoDex.Runtime;
using DataObject = Sydaza.ObnoDex.Runtime.DataObject;

namespace DuplicateAnalyzeClassLibrary
{

    public class DuplicateAnalyzer
    {
        /// <summary>
        /// Погрузка и группировка идентичных объектов
        /// </summary>
        public List<DataTreeList> LoadGroupedDataObjects(DataSession session, SearchCriteria searchCriteria, ExecutionProgressHandler progress)
        {
            // A null criteria gives this empty list rather than an exception.
            List<DataTreeList> lTrees = new List<DataTreeList>();
            if (searchCriteria == null)
                return lTrees;
            try
            {

                string loadPlan = searchCriteria.GetLoadPlan();

                // The class name selects the session collection; the load plan string decides
                // which children and properties are loaded with each object.
                DataObjectList objectList = session[searchCriteria.Class.Name].Query(loadPlan);

                // The objects are copied into a List so GroupDataObjects can index them and knows
                // the total count for progress.
                List<DataObject> lObjects = new List<DataObject>();

                foreach (DataObject obj in objectList)
                {
                    lObjects.Add(obj);
                }

                return GroupDataObjects(lObjects, searchCriteria, progress);
            }
            catch (Exception e)
            {
                // On any failure the XML-escaped message is written to a timestamped file in a Log
                // folder beside the executable, and then throw; passes the same exception on to
                // the caller.
                string sPath = Directory.GetParent(Application.ExecutablePath).FullName;
                string newFile = Path.Combine(sPath, "Log", DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xml");
                Directory.CreateDirectory(Path.GetDirectoryName(newFile));
                XmlDocument xdoc = new XmlDocument();
                xdoc.LoadXml("<?xml version=\"1.0\"?>\n<ErrorLog>\n" + System.Security.SecurityElement.Escape(e.Message) + "\n</ErrorLog>");
                if (!string.IsNullOrEmpty(newFile))
                {
                    xdoc.Save(newFile);
                }
                throw;
            }
        }

        /// <summary>
        /// Алгоритм группировки объектов
        /// </summary>
        private static List<DataTreeList> GroupDataObjects(List<DataObject> objectList, SearchCriteria searchCriteria, ExecutionProgressHandler progress)
        {
            // SortedList keeps the buckets in key order, so the second phase can walk them by
            // index.
            var trees = new SortedList<string, DataTreeList>();
            List<DataTreeList> res = new List<DataTreeList>();
            for (int i = 0; i < objectList.Count; i++)
            {
                // First half of progress: with 4 objects this reports 0, 12, 25 and 37. The
                // delegate is called without a null check, so progress must not be null.
                progress((i * 50) / objectList.Count);
                DataObject obj = objectList[i];

                DataTree t = new DataTree(obj);
                t.FillData(searchCriteria);

                // Objects with equal key strings land in the same bucket; a bucket holding one
                // tree can never form a duplicate group.
                string key = t.GetKeyString();

                if (!trees.ContainsKey(key))
                {
                    trees.Add(key, new DataTreeList());
                }
                trees[key].Add(t);
            }

            for (int i = 0; i < trees.Count; i++)
            {
                string treesKey = trees.Keys[i];
                // Single-tree buckets are skipped, and progress is reported only for buckets that
                // get split.
                if (trees[treesKey].Count > 1)
                {
                    // The bucket is split again with DataTree as a Dictionary key, so DataTree's
                    // Equals and GetHashCode decide which trees in one key bucket are duplicates.
                    Dictionary<DataTree, DataTreeList> newGroup = new Dictionary<DataTree, DataTreeList>();
                    foreach (DataTree t in trees[treesKey])
                    {
                        if (!newGroup.ContainsKey(t))
                        {
                            newGroup.Add(t, new DataTreeList());
                        }
                        newGroup[t].Add(t);
                    }

                    foreach (DataTree dataTree in newGroup.Keys)
                    {
                        // Only subgroups of two or more equal trees are returned, in bucket key
                        // order and then in the Dictionary's enumeration order.
                        if (newGroup[dataTree].Count > 1)
                        {
                            res.Add(newGroup[dataTree]);
                        }
                    }
                    // Second half of progress: bucket index i of trees.Count maps to 50..99.
                    progress(50 + (i * 50) / trees.Count);
                }

            }
            return res;
        }

        /// <summary>
        /// Расчет эталонного объекта
        /// </summary>
        public static DataTree GetEtalon(DataSession session, DataTreeList group)
        {
            // The result defaults to the first tree and is replaced only when a tree whose Data
            // matches the chosen object is found below.
            DataTree res = group[0];
            if (group.Count > 0)
            {
                int[] ratios = new int[group.Count];
                for (int i = 0; i < group.Count; i++)
                {
                    ratios[i] = 0;
                }
                DataObject firstDataObject = group[0].Data;
                var equalObjs = new DataTreeList();
                equalObjs.AddRange(group);
                // The property list of the first object's class is applied to every member of the
                // group.
                MetadataPropertyList properties = firstDataObject.Class.Properties;
                for (int i = 0; i < group.Count; i++)
                {
                    DataObject dataObject = group[i].Data;

                    // Objects in error or deleted keep a score of 0, so they rank below any object
                    // with at least one filled property.
                    if (!dataObject.IsError && !dataObject.IsDeleted)
                    {
                        foreach (MetadataProperty metadataProperty in properties)
                        {
                            // Counts filled, non-identifier properties: an object with 5 non-null,
                            // non-Id values scores 5.
                            if (!(metadataProperty.IsId || dataObject[metadataProperty].IsNull))
                            {
                                ratios[i]++;
                            }
                        }
                    }
                }

                // GetEtalonByRatios returns an object only when one score is the unique maximum;
                // otherwise it narrows equalObjs to the tied leaders.
                DataObject etalon = GetEtalonByRatios(ratios, ref equalObjs);
                if (etalon == null)
                {
                    // Tie-break round: only the tied leaders are rescored, by the total number of
                    // objects that reach them through external links.
                    ratios = new int[equalObjs.Count];
                    for (int i = 0; i < equalObjs.Count; i++)
                    {
                        ratios[i] = 0;
                    }

                    for (int i = 0; i < equalObjs.Count; i++)
                    {
                        var dataObject = equalObjs[i].Data;
                        var links = session.QueryExternalLinks(dataObject);
                        int count = 0;
                        foreach (DataObjectExternalLinks link in links)
                        {
                            count += link.GetObjects().Length;
                        }
                        ratios[i] = count;
                    }


                    etalon = GetEtalonByRatios(ratios, ref equalObjs);
                }

                if (etalon == null)
                {
                    // If the link counts also tie, the first remaining leader in group order is
                    // taken.
                    etalon = equalObjs[0].Data;
                }

                foreach (DataTree tree in group)
                {
                    if (tree.Data == etalon)
                    {
                        res = tree;
                        break;
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Finds the maximum of ratios, which is indexed in step with group. Example: [3,5,5,2]
        /// ends with etalon 5, g 2 and newGroup [group[1], group[2]], so it returns null and group
        /// becomes those two. [1,4,2] returns group[1].Data, and group becomes [group[1]]. ratios
        /// must not be empty.
        /// </summary>
        private static DataObject GetEtalonByRatios(int[] ratios, ref DataTreeList group)
        {
            int g = 1;
            int gI = 0;
            var newGroup = new DataTreeList();
            int etalon = ratios[0];
            newGroup.Add(group[0]);
            int iMax = ratios.Length;
            for (int z = 1; z < iMax; z++)
            {
                int r = ratios[z];

                if (r == etalon)
                {
                    g++;
                    newGroup.Add(group[z]);
                }

                if (r > etalon)
                {
                    newGroup = new DataTreeList();
                    gI = z;
                    g = 1;
                    etalon = r;
                    newGroup.Add(group[z]);
                }
            }
            DataObject dataObject = null;
            if (g == 1) dataObject = group[gI].Data;
            group = newGroup;
            return dataObject;

        }
    }
}
