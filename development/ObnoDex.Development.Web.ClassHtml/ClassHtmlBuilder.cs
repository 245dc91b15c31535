/*
 * Gathers what is shown on one metadata class's page. The constructor builds every section at once
 * in a fixed order and hands each one this builder, through which sections read the class. The
 * builder also issues sequential details ids and renders the page heading with caption, name, data
 * table, a hidden details placeholder and a link to the object list.
 */
using Sydaza.ObnoDex.Runtime;
using ObnoDex.Development.Web.ClassHtml.Section;

namespace ObnoDex.Development.Web.ClassHtml
{
    public class ClassHtmlBuilder: HtmlBuilder, IHtmlBuilderContext
    {
		public readonly MetadataClass Class;

        public readonly AggregationParentsSection AggregationParentsSection;
        public readonly PropertiesSection PropertiesSection;
        public readonly AggregationChildrenSection AggregationChildrenSection;
        public readonly ExternalAssociationsSection ExternalAssociationsSection;

        
        public readonly ObjectViewsSection ObjectViewsSection;
        public readonly SqlSelectTemplatesSection SqlSelectTemplatesSection;
        public readonly SearchFormTemplatesSection SearchFormTemplatesSection;

        public readonly InputEventsSection InputEventsSection;
        
        public readonly MethodsSection MethodsSection;

        public readonly CodeSnippetsSection CodeSnippetsSection;

		public ClassHtmlBuilder(MetadataClass @class)
        {
            // Class must be set before any section is built, because the section constructors read
            // classBuilder.Class to create their rows.
            Class = @class;

            AggregationParentsSection = new AggregationParentsSection(this);
            PropertiesSection = new PropertiesSection(this);
            AggregationChildrenSection = new AggregationChildrenSection(this);
            ExternalAssociationsSection = new ExternalAssociationsSection(this);

                     
            ObjectViewsSection = new ObjectViewsSection(this);
            SqlSelectTemplatesSection = new SqlSelectTemplatesSection(this);
            SearchFormTemplatesSection = new SearchFormTemplatesSection(this);

            InputEventsSection = new InputEventsSection(this);

            MethodsSection = new MethodsSection(this);

            CodeSnippetsSection = new CodeSnippetsSection(this);
        }

        /// <summary>
        /// Field initializers run before the constructor body, so the counter is already 1 while
        /// sections are being created. Issued ids start at 1, while the header hard-codes 0 in
        /// Expander0, Details0 and ShowHideFiles(0).
        /// </summary>
        private int FNextDetailsIndex = 1;
        public int GenerateDetailsId()
        {
            return FNextDetailsIndex++;
        }

        public string GetClassHeaderHtml()
        {
            // Format arguments: {0} is the class name, also used in class_name and the
            // object_list_form.asp query; {1} is the data table, shown grey in parentheses; {2} is
            // the caption, shown first.
            return string.Format("<h2><img align=absmiddle src='/obnodex/img/development/ClassLarge.png'>&nbsp;{2} - {0}<span style='color: gray; font-weight: normal;'>({1})</span><span id=Expander0 style='padding-left: 4pt; color: LightSteelBlue; font-size: 7pt; font-weight: normal; cursor: pointer;' language=javascript onclick='ShowHideFiles(0)'>&nbsp;Показать&#x25BC;&nbsp;</span><span id='Details0' style='display:none; font-size: 8pt; font-weight: normal; padding: 0;' class_name='{0}' memberType='' memberName=''></span><a style='text-decoration: none; font-weight: normal;' title='Перейти в реестр' href='../object_list_form.asp?class={0}'>&nbsp;&rarr;&nbsp;</a></h2>",
                Class.Name,
                Class.DataTable,
                Class.Caption);
        }
    }
}
