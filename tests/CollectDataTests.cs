/*
 * Checks that DataCollectorXml.Load turns an XML element into a tree of typed statements, using
 * the sample application's class list. Attributes become statement properties and nested elements
 * become child statements. A missing required attribute makes Load throw.
 */
using System;
using System.Xml;
using Sydaza.ObnoDex.Runtime;
using Sydaza.ObnoDex.Runtime.CollectData;
using Xunit;

namespace ObnoDex.Tests
{
    // DataCollectorXml.Load turns a collect-data element tree into statements.
    public class CollectDataTests
    {
        /// <summary>
        /// Parses the text into a new document and passes only its root element to Load, so each
        /// test string is a single top-level statement.
        /// </summary>
        private static Statement Load(MetadataClassList classes, string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return DataCollectorXml.Load(classes, doc.DocumentElement);
        }

        [Fact]
        public void LoadBuildsTheStatementTreeAndNeedsRequiredAttributes()
        {
            // The class names in the XML must exist in the sample metadata, because input-class
            // and class are resolved through this list into MetadataClass objects.
            SampleApp.Copy();
            MetadataClassList classes = new DataApplication(SampleApp.Id).Metadata.Classes;
            MainStatement main = (MainStatement)Load(classes,
                "<main name='order' input-class='Sample/Order' root-element='Order'>" +
                "<get-property name='number' caption='Номер' element='N' property='Number'/>" +
                "<enum-child-objects name='lines' class='Sample/OrderLine' order-by='Product'><get-view name='line' view='default'/></enum-child-objects>" +
                "<goto-associated-object name='customer' association='Customer'><script name='s' method='Run'>x = 1</script></goto-associated-object></main>");
            Assert.Equal("Sample/Order", main.InputClass.Name);
            // The main element has no caption attribute, so the assert expects Caption to take the
            // name value.
            Assert.Equal("order", main.Caption);
            Assert.Equal(3, main.Statements.Count);
            GetPropertyStatement number = (GetPropertyStatement)main.Statements[0];
            Assert.Equal(new[] { "Номер", "N", "Number" }, new[] { number.Caption, number.OutputElementName, number.PropertyName });
            EnumerateChildrenStatement lines = (EnumerateChildrenStatement)main.Statements[1];
            Assert.Equal("Sample/OrderLine", lines.ChildClass.Name);
            Assert.Equal("default", ((GetViewStatement)lines.Statements[0]).ViewName);
            ScriptStatement script = (ScriptStatement)((GotoAssociatedObjectStatement)main.Statements[2]).Statements[0];
            Assert.Equal("x = 1", script.Code);

            // A lone enum-child-objects element without class is rejected with a plain Exception
            // whose message names the missing attribute.
            Exception error = Assert.Throws<Exception>(() => Load(classes, "<enum-child-objects name='lines' order-by='Product'/>"));
            Assert.Equal("Не задан обязательный атрибут \"class\".", error.Message);
        }
    }
}
