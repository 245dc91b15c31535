/*
 * Holds the selection for a duplicate search as a tree. Each node has a class, the properties
 * compared on it, and child criteria for child classes; each child keeps a link to its parent and
 * the chain of ancestor classes. Children are made through CreateChildSearchCriteria, which sets
 * that chain and the parent link. From this tree the code builds the load plan used to query
 * objects, the XML that SearchConfiguration reads back, and the NavigationPath list used to show
 * values for each property.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using Sydaza.ObnoDex.Runtime;

namespace DuplicateAnalyzeClassLibrary
{
    public class SearchCriteria
    {
        public readonly MetadataClass Class;
        public List<MetadataProperty> Properties = new List<MetadataProperty>();
        public List<SearchCriteria> Children = new List<SearchCriteria>();
        public SearchCriteria ParentSearchCriteria;
        /// <summary>
        /// Ancestor classes from the root down to the direct parent; empty for the root.
        /// </summary>
        public List<MetadataClass> ParentClasses = new List<MetadataClass>();

        public SearchCriteria(MetadataClass @class)
        {
            Class = @class;
        }

        public SearchCriteria CreateChildSearchCriteria(MetadataClass childClass)
        {
            var child = new SearchCriteria(childClass);
            // The child's chain is the parent's chain plus the parent's class: with root R, child
            // A and grandchild B, B gets [R, A].
            child.ParentClasses.AddRange(ParentClasses);
            child.ParentClasses.Add(Class);
            child.ParentSearchCriteria = this;
            Children.Add(child);
            return child;
        }

        public string GetLoadPlan()
        {
            // The plan is an XML fragment: each child as an element named by its IdentName
            // wrapping the child's own plan, then an empty element for every Ref property of the
            // class, then selected non-Ref properties. Example: selected Name, Ref property Owner
            // and a child Item with no Ref or selected properties give
            // <Item></Item><Owner/><Name/>.
            string xml = "";
            foreach (SearchCriteria child in Children)
            {
                xml += string.Format("<{0}>{1}</{2}>", child.Class.IdentName, child.GetLoadPlan(), child.Class.IdentName);
            }

            foreach (MetadataProperty prop in Class.Properties)
            {
                if (prop.Purpose == MetadataPropertyPurpose.Ref)
                    xml += string.Format("<{0}/>", prop.Name);
            }

            foreach (MetadataProperty prop in Properties)
            {
                // Ref properties were already written by the loop above, selected or not, so they
                // are skipped here to avoid a second element.
                if (prop.Purpose != MetadataPropertyPurpose.Ref)
                    xml += string.Format("<{0}/>", prop.Name);
            }

            return xml;
        }

        public string ToXml(string objectViewName, bool includeAggregationRefs, bool replaceSelfRefs, bool useFullSearchCriteriaForAggregates, bool reSearchAfterCommit)
        {
            // Flags are written as enabled or disabled; SearchConfiguration reads them back and
            // treats only 'disabled' as off.
            string includeAggregationRefsTxt = includeAggregationRefs ? "enabled" : "disabled";
            string replaceSelfRefsTxt = replaceSelfRefs ? "enabled" : "disabled";
            string useFullSearchCriteriaForAggregatesTxt = useFullSearchCriteriaForAggregates ? "enabled" : "disabled";
            string reSearchAfterCommitTxt = reSearchAfterCommit ? "enabled" : "disabled";
            string res = string.Format("<class name='{0}' object-view='{1}' include-aggregation-ref='{2}' replace-self-refs='{3}' use-full-search-criteria-for-aggregates='{4}' restart-search='{5}'>\n",
                Class.Name, objectViewName, includeAggregationRefsTxt, replaceSelfRefsTxt, useFullSearchCriteriaForAggregatesTxt, reSearchAfterCommitTxt);

            // Nested criteria use the private overload, which writes only the class name, so the
            // view and flags are stored on the root element alone.
            foreach (SearchCriteria child in Children)
            {
                res += child.ToXml();
            }
            foreach (MetadataProperty metadataProperty in Properties)
            {
                res += string.Format("<property name='{0}'/>\n", metadataProperty.Name);
            }
            res += "</class>";
            return res;
        }

        public List<NavigationPath> ToDistinctValuesByNavigationPath()
        {
            List<NavigationPath> result = new List<NavigationPath>();
            List<MetadataChildRef> navigationPath = new List<MetadataChildRef>();

            // Builds child references from the root down out of consecutive ancestor pairs, then
            // adds the step from the parent to this class. For B under R → A this gives [R→A,
            // A→B]; for the root the list stays empty.
            for (int i = 1; i < ParentClasses.Count; i++)
            {
                navigationPath.Add(ParentClasses[i - 1].Childs.Find(ParentClasses[i]));
            }

            if (ParentSearchCriteria != null)
            {
                navigationPath.Add(ParentSearchCriteria.Class.Childs.Find(Class));
            }

            foreach (MetadataProperty property in Properties)
            {
                NavigationPath path = new NavigationPath();
                // All paths made for this criteria share the same list instance; use
                // NavigationPath.Clone when one must change on its own.
                path.Path = navigationPath;
                path.Property = property;
                result.Add(path);
            }

            // Children come after this criteria's own properties, giving a depth-first order with
            // each parent before its children.
            foreach (SearchCriteria child in Children)
            {
                result.AddRange(child.ToDistinctValuesByNavigationPath());
            }

            return result;
        }

        private string ToXml()
        {
            string res = string.Format("<class name='{0}'>\n", Class.Name);
            foreach (SearchCriteria child in Children)
            {
                res += child.ToXml();
            }
            foreach (MetadataProperty metadataProperty in Properties)
            {
                res += string.Format("<property name='{0}'/>\n", metadataProperty.Name);
            }
            res += "</class>";
            return res;
        }
    }
}
