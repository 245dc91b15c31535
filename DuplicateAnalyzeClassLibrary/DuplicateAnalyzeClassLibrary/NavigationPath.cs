/*
 * Describes a route from a root class down through child references to one property, and reads
 * that property's values out of a filled DataTree. GetStrings walks the tree level by level,
 * matching each step's child class against the tree's child keys. It then takes the property value
 * from every branch it reached and joins them into one display cell. GetPathString gives the same
 * route as dotted text. SearchCriteria.ToDistinctValuesByNavigationPath produces the instances.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using Sydaza.ObnoDex.Runtime;

namespace DuplicateAnalyzeClassLibrary
{

    public class NavigationPath
    {
        /// <summary>
        /// Child references in order from the root class; an empty list means the property is read
        /// from the root tree itself.
        /// </summary>
        public List<MetadataChildRef> Path = new List<MetadataChildRef>();
        public MetadataProperty Property;

        public NavigationPath Clone()
        {
            // The clone gets its own list, so later changes to one Path leave the other unchanged;
            // the child references and Property stay shared.
            NavigationPath np = new NavigationPath();
            np.Path.AddRange(Path);
            np.Property = Property;
            return np;
        }

        public string GetStrings(DataTree dataTree)
        {
            // prev holds the trees reached at the current depth and cur collects the next level;
            // the contents move from cur to prev after each step.
            DataTreeList prev = new DataTreeList();
            prev.Add(dataTree);
            DataTreeList cur = new DataTreeList();

            string cell = "";

            string navigatePath = dataTree.Data.Class.Name + "/";
            foreach (MetadataChildRef child in Path)
            {
                navigatePath += child.ChildClass.Name;
                navigatePath += "/";

                foreach (DataTree dt in prev)
                {
                    foreach (string key in dt.Children.Keys)
                    {
                        // Child keys are matched by prefix against the child class name in angle
                        // brackets, upper-cased, with '/' turned into '_'. For example, class
                        // Order/Line gives <ORDER_LINE>.
                        string xmlNodeName = ("<" + child.ChildClass.Name.Replace('/', '_') + ">").ToUpper();
                        if (key.StartsWith(xmlNodeName) && dt.Children[key] != null)
                        {
                            cur.AddRange(dt.Children[key]);
                        }
                    }
                }
                prev.Clear();
                prev.AddRange(cur);
                cur.Clear();
            }

            foreach (DataTree branch in prev)
            {
                try
                {
                    string v = "";
                    // Values from several branches are joined with ' | ', for example 'A |
                    // {null}'.
                    if (cell != "") cell += " | ";
                    // Property keys are matched by the upper-cased prefix <PROPERTY NAME='X'
                    // VALUE='. When several keys match, the last one enumerated wins; a missing or
                    // empty value is shown as {null}.
                    string xmlNodeName = ("<property name='" + Property.Name + "' value='").ToUpper();
                    foreach (string key in branch.Properties.Keys)
                    {
                        if (key.StartsWith(xmlNodeName))
                        {
                            v = branch.Properties[key].ToString();
                        }
                    }

                    if (v != "")
                    {
                        cell += v;
                    }
                    else
                    {
                        cell += "{null}";
                    }
                }
                catch (Exception e)
                {
                    // A failure on one branch puts {!!ERROR!!} in its place, logs the message to a
                    // timestamped XML file under Log, and the walk goes on with the next branch.
                    cell += "{!!ERROR!!}";
                    string sPath = Directory.GetParent(Application.ExecutablePath).FullName;
                    string newFile = System.IO.Path.Combine(sPath, "Log", DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xml");
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(newFile));
                    XmlDocument xdoc = new XmlDocument();
                    xdoc.LoadXml("<?xml version=\"1.0\"?>\n<ErrorLog>\n" + System.Security.SecurityElement.Escape(e.Message) + "\n</ErrorLog>");
                    if (!string.IsNullOrEmpty(newFile))
                    {
                        xdoc.Save(newFile);
                    }
                }
            }

            // If no tree is reached at the last level, the whole cell becomes {no Data Objects}.
            if (prev.Count == 0)
            {
                cell = "{no Data Objects}";
            }
            return cell;
        }

        public string GetPathString()
        {
            // Example: children Order and Line with property Qty give Order.Line.Qty; an empty
            // Path gives just the property name.
            string strPath = "";
            foreach (MetadataChildRef child in Path)
            {
                strPath += child.ChildClass.Name + ".";
            }
            strPath += Property.Name;

            return strPath;
        }
    }
}
