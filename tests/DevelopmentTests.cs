using System;
using System.IO;
using System.Web;
using ObnoDex.Development.Web;
using System.Linq;
using System.Xml;
using ObnoDex.Development.Web.ClassHtml;
using ObnoDex.Development.Web.Lexing;
using Sydaza.ObnoDex.Runtime;
using Xunit;

namespace ObnoDex.Tests
{
    // 004: the lexers through CodeFormatter, the class documentation page and the search for a member's files.
    public class DevelopmentTests
    {
        private static string Span(string cssClass, string html)
        {
            return "<span class=code-" + cssClass + ">" + html + "</span>";
        }

        [Fact]
        public void VbScriptTokensAndUnterminatedString()
        {
            string html = CodeFormatter.FormatVbScriptCode("If a = \"x\"\"<y\" Then b = Null ' 1 & 2\r\nc = #1/2/2020# + 1.5e3 + True\tOr \"open");
            Assert.StartsWith("<pre>" + Span("keyword", "If") + " " + Span("identifier", "a") + " " + Span("symbol", "="), html);
            Assert.Contains(Span("string", "\"x\"\"&lt;y\""), html);
            Assert.Contains(Span("value", "Null"), html);
            Assert.Contains(Span("comment", "' 1 &amp; 2") + Span("new-line", "\r\n"), html);
            Assert.Contains(Span("date-time", "#1/2/2020#"), html);
            Assert.Contains(Span("number", "1.5e3"), html);
            Assert.Contains(Span("boolean", "True") + "  " + Span("keyword", "Or"), html);
            Assert.EndsWith(Span("string", "\"open") + "</pre>", html);
        }

        [Fact]
        public void AspEmbeddingsSplitHtmlText()
        {
            string html = CodeFormatter.FormatAspCode("<b class=\"c\">Заказ <%=Number%> из <%Call X(\"a\")");
            Assert.Equal("<pre>" + Span("symbol", "&lt;") + Span("html-element-name", "b") + " " + Span("html-attribute-name", "class")
                + Span("symbol", "=") + Span("html-attribute-value", "\"c\"") + Span("symbol", "&gt;")
                + Span("html-text", "Заказ ") + Span("asp-embedding", "&lt;%=") + Span("identifier", "Number") + Span("asp-embedding", "%&gt;")
                + Span("html-text", " из ") + Span("asp-embedding", "&lt;%") + Span("keyword", "Call") + " " + Span("identifier", "X")
                + Span("symbol", "(") + Span("string", "\"a\"") + Span("symbol", ")") + Span("asp-embedding", "&nbsp;") + "</pre>", html);
        }

        [Fact]
        public void SqlTemplateWithVbEmbedding()
        {
            string html = CodeFormatter.FormatSqlSelectTemplateCode("select [ID] from T where N > 10 and Name = <%=Quote(Name)%>");
            Assert.Contains(Span("keyword", "select") + " " + Span("symbol", "[") + Span("identifier", "ID") + Span("symbol", "]"), html);
            Assert.Contains(Span("keyword", "where") + " " + Span("identifier", "N") + " " + Span("symbol", "&gt;") + " " + Span("number", "10"), html);
            Assert.EndsWith(Span("asp-embedding", "&lt;%=") + Span("identifier", "Quote") + Span("symbol", "(") + Span("identifier", "Name")
                + Span("symbol", ")") + Span("asp-embedding", "%&gt;") + "</pre>", html);
        }

        [Fact]
        public void HtmlEntitiesTagsAndUnterminatedComment()
        {
            string html = CodeFormatter.FormatHtmlCode("a &amp; b</ i ><input value=x>\t<!-- <b> open");
            Assert.Equal("<pre>" + Span("html-text", "a ") + Span("html-entity", "&amp;amp;") + Span("html-text", " b")
                + Span("symbol", "&lt;/") + " " + Span("html-element-name", "i") + " " + Span("symbol", "&gt;")
                + Span("symbol", "&lt;") + Span("html-element-name", "input") + " " + Span("html-attribute-name", "value")
                + Span("symbol", "=") + Span("html-attribute-value", "x") + Span("symbol", "&gt;")
                + Span("html-text", "\t") + Span("comment", "&lt;!-- &lt;b&gt; open") + "</pre>", html);
        }

        // A sample copy whose Sample/Order also has search forms, a method and an input event, and two meta-data includes.
        private static ApplicationMetadata PrepareSample()
        {
            string meta = Path.Combine(SampleApp.Copy(), "Meta");
            File.WriteAllText(Path.Combine(meta, "notes.xml"),
                "<meta><class name='Sample/Note' caption='Заметка'><property name='Order' caption='К заказу' purpose='association' ref-class='Sample/Order'/></class></meta>");
            File.WriteAllText(Path.Combine(meta, "tags.xml"),
                "<meta><class name='Sample/Tag'><property name='Text' caption='Текст' data-type='string' data-length='10'/></class></meta>");
            XmlDocument document = new XmlDocument();
            document.Load(Path.Combine(meta, "meta-app.xml"));
            XmlElement order = (XmlElement)document.SelectSingleNode("meta/class[@name='Sample/Order']");
            XmlDocumentFragment extra = document.CreateDocumentFragment();
            extra.InnerXml =
                "<search-form-template name='ByCustomer' caption='По клиенту' sql-select-template='ByCustomerName'>&lt;input name=CustomerName&gt;"
                + "<script>Sub Init()\nEnd Sub</script></search-form-template>"
                + "<search-form-template name='Lost' caption='Без шаблона' sql-select-template='Missing'>&lt;b/&gt;</search-form-template>"
                + "<method name='Close' caption='Закрыть'>Closed = True ' закрыть</method>"
                + "<input-event name='OnNumber' id='Number'>If Number = \"\" Then Exit Sub</input-event>";
            order.AppendChild(extra);
            foreach (string src in new[] { "notes.xml", "tags.xml" })
                ((XmlElement)document.DocumentElement.AppendChild(document.CreateElement("meta-data"))).SetAttribute("src", src);
            document.Save(Path.Combine(meta, "meta-app.xml"));
            return new DataApplication(SampleApp.Id).Metadata;
        }

        [Fact]
        public void ClassPageOfSampleOrder()
        {
            ApplicationMetadata metadata = PrepareSample();
            ClassHtmlBuilder builder = new ClassHtmlBuilder(metadata.Classes.Need("Sample/Order"));

            Assert.StartsWith("<h2><img align=absmiddle src='/obnodex/img/development/ClassLarge.png'>&nbsp;Заказ - Sample/Order<span style='color: gray; font-weight: normal;'>(Sample_Order)</span>",
                builder.GetClassHeaderHtml());
            Assert.Equal("", builder.AggregationParentsSection.GetHtml());
            Assert.Contains("Sample/Order", new ClassHtmlBuilder(metadata.Classes.Need("Sample/OrderLine")).AggregationParentsSection.GetBodyHtml());

            string properties = builder.PropertiesSection.GetHtml();
            Assert.Contains("<img src='/obnodex/img/development/property.png'></td><td valign=top style='color: silver; font-size: 12pt;'>Свойства</td>", properties);
            Assert.Contains("<span class=element-name>Number</span>: <span class=element-type>string[20]</span>", properties);
            Assert.Contains("<span class=element-name>Amount</span>: <span class=element-type>currency</span>", properties);
            Assert.Contains("<span class=element-name>Customer</span>: <span class=element-type>Sample/Customer</span><a style='text-decoration: none;' href='class.aspx?class=Sample/Customer'>", properties);
            Assert.Contains("<td style='color:gray'>RecipientKind</td></tr><tr><td style='padding-left:10pt; padding-right:4pt'><span class=element-type>Sample/Customer</span>", properties);
            Assert.DoesNotContain("element-name>RecipientKind<", properties);
            Assert.DoesNotContain("element-name>ID<", properties);
            Assert.Contains("class_name='Sample/Order' memberType='property' memberName='Number'", properties);
            Assert.Contains("<span class=element-value>2</span>", new ClassHtmlBuilder(metadata.Classes.Need("Sample/Customer")).PropertiesSection.GetBodyHtml());

            Assert.Contains("href='class.aspx?class=Sample/OrderLine'", builder.AggregationChildrenSection.GetBodyHtml());
            string external = builder.ExternalAssociationsSection.GetBodyHtml();
            Assert.Contains("href='class.aspx?class=Sample/Note'>&nbsp;&rarr;&nbsp;</a>.Order", external);
            Assert.DoesNotContain("Sample/OrderLine", external);

            string views = builder.ObjectViewsSection.GetBodyHtml();
            Assert.Contains("memberType='object-view' memberName='full'", views);
            Assert.Contains(Span("html-text", "Заказ ") + Span("asp-embedding", "&lt;%=") + Span("identifier", "Number"), views);

            string templates = builder.SqlSelectTemplatesSection.GetBodyHtml();
            Assert.Contains("<td valign=top style=''>CustomerName</td><td valign=top style='padding-left: 4pt;'><font color=gray>string[100]</font></td>", templates);
            Assert.Contains(Span("keyword", "SELECT") + " " + Span("identifier", "o"), templates);

            string forms = builder.SearchFormTemplatesSection.GetBodyHtml();
            Assert.Contains(Span("html-element-name", "input"), forms);
            Assert.Contains("Скрипт формы</div><div class=details-body><pre>" + Span("keyword", "Sub"), forms);
            Assert.Contains("Параметры шаблона поиска <i>ByCustomerName</i>", forms);
            Assert.Contains("Не найден шаблон поиска Missing", forms);
            Assert.Contains(Span("comment", "' закрыть"), builder.MethodsSection.GetBodyHtml());
            Assert.Contains(Span("keyword", "Exit"), builder.InputEventsSection.GetBodyHtml());

            string wrapper = builder.CodeSnippetsSection.GetBodyHtml();
            Assert.Contains("<span class=code-keyword>namespace</span> <span class=code-identifier>ObnoDex.Data.Sample</span>", wrapper);
            Assert.Contains("[<span class=code-identifier>ObnoDexClass</span>(<span class=code-string>\"Sample/Order\"</span>)]", wrapper);
            Assert.Contains("<span class='code-keyword'>decimal</span>? <span class='code-identifier'>Amount</span>", wrapper);
            Assert.Contains("<span class='code-identifier'>ObnoDex.Data.Sample</span>.<span class='code-identifier'>Customer</span> <span class='code-identifier'>Customer</span>", wrapper);
            Assert.Contains("(<span class='code-string'>\"Recipient\"</span>)]\r\n\t\t<span class='code-keyword'>public abstract</span> "
                + "<span class='code-identifier'>ObnoDex.Data.Sample</span>.<span class='code-identifier'>Employee</span> <span class='code-identifier'>EmployeeRecipient</span>", wrapper);
            Assert.DoesNotContain("'code-identifier'>ID<", wrapper);
        }

        [Fact]
        public void MemberDefinitionsInIncludedFiles()
        {
            PrepareSample();
            AttributeDefinitionsByFile found = Assert.Single(ClassMemberDefinition.FindMemberDefinitions(SampleApp.Id, "Sample/Tag", "property", "Text"));
            Assert.Equal("tags.xml", found.File);
            Assert.EndsWith(Path.Combine("Meta", "tags.xml"), found.FilePath);
            Assert.Equal(new[] { "caption=Текст", "data-type=string", "data-length=10" }, found.Attributes.Select(a => a.Name + "=" + a.Value));
            Assert.Equal("notes.xml", Assert.Single(ClassMemberDefinition.FindMemberDefinitions(SampleApp.Id, "Sample/Note", "", null)).File);
            Assert.Empty(ClassMemberDefinition.FindMemberDefinitions(SampleApp.Id, "Sample/Note", "property", "Text"));
        }

        [Fact]
        public void ClassPageLinksKeepTheApplicationAndUnknownClassIsAnError()
        {
            ApplicationMetadata metadata = PrepareSample();
            string html = ClassPage.GetBodyHtml(SampleApp.Id, "Sample/Order", metadata.Classes.Find("Sample/Order"));
            Assert.Contains("href='class.aspx?app=sample&amp;class=Sample/Customer'", html);
            Assert.DoesNotContain("href='class.aspx?class=", html);
            Assert.Equal("<p class=error>Класс \"Sample/&lt;x&gt;\" не найден в приложении \"sample\".</p>", ClassPage.GetBodyHtml(SampleApp.Id, "Sample/<x>", null));
        }

        [Fact]
        public void MemberFilesAnswer()
        {
            PrepareSample();
            string found = MemberFiles("class=Sample/Tag&memberType=property&memberName=Text");
            Assert.StartsWith("<div class=details-caption title='" + Path.Combine(Environment.GetEnvironmentVariable("OBNODEX_ROOT"), "Sample", "Meta", "tags.xml")
                + "'>tags.xml</div><div class=details-body><table", found);
            Assert.Contains("<span class=element-name>data-length</span></td><td valign=top style='padding-left: 4pt;'><span class=element-value>10</span>", found);
            Assert.Equal("<div class=details-body>Не описан во включённых файлах метаданных</div>", MemberFiles("class=Sample/Order&memberType=property&memberName=Number"));
        }

        private static string MemberFiles(string query)
        {
            StringWriter writer = new StringWriter();
            new MemberFilesHandler().ProcessRequest(new HttpContext(new HttpRequest("MemberFiles.ashx", "http://localhost/MemberFiles.ashx", "app=sample&" + query), new HttpResponse(writer)));
            return writer.ToString();
        }
    }
}
