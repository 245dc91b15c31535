/*
 * List of DataTree nodes that are looked up by the data object they hold, compared with SameObject
 * rather than by reference.
 */
using System.Collections.Generic;

namespace DuplicateAnalyzeClassLibrary
{

    public class DataTreeList : List<DataTree>
    {
        public DataTree Find(Sydaza.ObnoDex.Runtime.DataObject dataObject)
        {
            foreach (DataTree tree in this)
            {
                if (tree.Data.SameObject(dataObject))
                    return tree;
            }
            return null;
        }
        public bool Remove(Sydaza.ObnoDex.Runtime.DataObject dataObject)
        {
            DataTree tree = Find(dataObject);
            // RemoveAll drops every entry equal to the first match. False comes back when no tree
            // holds the object.
            return tree != null && RemoveAll(t => t == tree) > 0;
        }
    }
}
