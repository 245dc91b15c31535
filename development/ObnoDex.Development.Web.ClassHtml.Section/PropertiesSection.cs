/*
 * Builds the properties table of a class page, one row per property with name, type and caption
 * cells and no detail blocks; only properties that are user fields and are not aggregations
 * appear.
 */
using System.Collections;
using System.Collections.Generic;
using Sydaza.ObnoDex.Runtime;
using ObnoDex.Development.Web.Html;

namespace ObnoDex.Development.Web.ClassHtml.Section
{
    public class PropertiesSection : ClassSection
    {
        public PropertiesSection(ClassHtmlBuilder classBuilder) :
            base(classBuilder,
                 "Свойства",
                 "property", "property",
                 CreateRows<MetadataProperty>(
                         classBuilder.Class, GetUserNonAggregationProperties(classBuilder.Class),
                         CreateRow))
        { }

        /// <summary>
        /// Keeps the order of cls.Properties and includes a property only when IsUserField is true
        /// and IsAggregation is false; the result is an array so it fits the plain IEnumerable
        /// parameter of CreateRows.
        /// </summary>
        private static IEnumerable GetUserNonAggregationProperties(MetadataClass cls)
        {
            var result = new List<MetadataProperty>();
            foreach (MetadataProperty property in cls.Properties)
            {
                if (property.IsUserField && !property.IsAggregation)
                    result.Add(property);
            }
            return result.ToArray();
        }

        private static Row CreateRow(MetadataClass cls, MetadataProperty property)
        {
            return new Row(
                    GetNameTypeCaptionCells(
                            GetPropertyNameHtml(property),
                            GetPropertyTypeHtml(property),
                            GetCaptionHtml(property.Caption)));
        }
    }
}
