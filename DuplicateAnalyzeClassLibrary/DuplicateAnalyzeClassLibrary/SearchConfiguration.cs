/*
 * Reads a saved duplicate-search setup from a class element in the format SearchCriteria.ToXml
 * writes. The constructor takes the class name, an object view, four on/off flags and the selected
 * property names. It also reads nested class elements, recursively, into child configurations
 * keyed by class name. The nested elements SearchCriteria writes carry only a name, so their
 * configurations get the default view and all flags on.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;
using Sydaza.ObnoDex.Runtime;

namespace DuplicateAnalyzeClassLibrary
{
    public class SearchConfiguration
    {
        public readonly string ClassName;
        public readonly string ObjectViewName;
        public readonly bool RestartSearchAfterCommitted = true;
        public readonly bool IncludeAggregationRef = true;
        public readonly bool ReplaceSelfRefs = true;
        public readonly bool UseFullSearchCriteriaForAggregates = true;

        public readonly List<string> PropertyNames = new List<string>();

        public readonly Dictionary<string, SearchConfiguration> ChildClasses = new Dictionary<string, SearchConfiguration>();

        public SearchConfiguration(XmlNode classElement)
        {
            // The name attribute is required; reading Value from a missing attribute throws.
            ClassName = classElement.Attributes["name"].Value;
            XmlAttribute objectViewAttr = classElement.Attributes["object-view"];
            if (objectViewAttr != null) ObjectViewName = objectViewAttr.Value;

            // A missing or empty object-view attribute falls back to 'default'.
            if (String.IsNullOrEmpty(ObjectViewName))
            {
                ObjectViewName = "default";
            }

            IncludeAggregationRef = ReadBoolAttribute(classElement.Attributes["include-aggregation-ref"]);
            ReplaceSelfRefs = ReadBoolAttribute(classElement.Attributes["replace-self-refs"]);
            UseFullSearchCriteriaForAggregates = ReadBoolAttribute(classElement.Attributes["use-full-search-criteria-for-aggregates"]);
            RestartSearchAfterCommitted = ReadBoolAttribute(classElement.Attributes["restart-search"]);

            XmlNodeList pList = classElement.SelectNodes("property");
            foreach (XmlNode property in pList)
            {
                string pName = property.Attributes["name"].Value;
                // Empty names and repeats are skipped, so PropertyNames keeps first-seen order
                // with no duplicates.
                if (string.IsNullOrEmpty(pName) || PropertyNames.Contains(pName))
                {
                    continue;
                }
                PropertyNames.Add(pName);
            }

            XmlNodeList cList = classElement.SelectNodes("class");
            foreach (XmlNode child in cList)
            {
                string cName = child.Attributes["name"].Value;
                // Only the first nested class element with a given name is parsed; later ones with
                // that name are ignored.
                if (string.IsNullOrEmpty(cName) || ChildClasses.ContainsKey(cName))
                {
                    continue;
                }

                SearchConfiguration subConfiguration = new SearchConfiguration(child);
                ChildClasses.Add(subConfiguration.ClassName, subConfiguration);
            }

        }

        /// <summary>
        /// Returns false only for the exact value 'disabled'; a missing attribute, 'enabled' or any
        /// other text gives true.
        /// </summary>
        private static bool ReadBoolAttribute(XmlAttribute boolAttribute)
        {
            return boolAttribute == null || boolAttribute.Value == null || boolAttribute.Value != "disabled";
        }
    }
}
