/*
 * Tests the history support of ObnoDexHistory on a copy of the sample application. HistoryApp
 * generates history metadata from the loaded metadata, writes it beside meta-app.xml, includes it
 * there and reloads the application. It also returns the generated text parsed as a document for
 * inspection. The first test checks the generated classes, denies and linked classes and how they
 * merge into the live classes. The second seeds live rows before generation, fills the history
 * tables twice, archives changes and reads the info links, all of which need HistoryApp to have
 * run first.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using ObnoDexHistory;
using Sydaza.ObnoDex.Runtime;
using Xunit;

namespace ObnoDex.Tests
{
    // 015: history metadata generated from the sample (what 014's "4." does), history tables filled from the live rows,
    // objects put to the archive, info links listed.
    public class HistoryTests
    {
        // Generates auto-history-metadata.xml into a fresh copy of the sample, includes it and reloads.
        private static DataApplication HistoryApp(out XmlDocument generated, Action<DataApplication> before = null)
        {
            // The returned folder is where the generated file goes and where meta-app.xml is
            // edited.
            string folder = SampleApp.Copy();
            DataApplication app = new DataApplication(SampleApp.Id);
            // The hook runs before generation and reload, which is how the second test gets live
            // rows into the database before the history tables are filled.
            if (before != null)
                before(app);
            // Generation reads the owner document of the metadata already loaded, so it sees the
            // sample's classes before the include below is added.
            string text = HistoryUtils.GenerateHistoryMetadata(SampleApp.Id, null, app.Metadata.SourceNode.OwnerDocument);
            // The file is written in code page 1251 rather than the UTF-8 that WriteAllText uses
            // by default.
            File.WriteAllText(Path.Combine(folder, "Meta", "auto-history-metadata.xml"), text, Encoding.GetEncoding(1251));
            string metaApp = Path.Combine(folder, "Meta", "meta-app.xml");
            // Splicing the meta-data element in before the closing meta tag includes the generated
            // file; Replace acts on every occurrence of that tag, and with none the file would not
            // be included.
            File.WriteAllText(metaApp, File.ReadAllText(metaApp).Replace("</meta>", "<meta-data src=\"auto-history-metadata.xml\"/></meta>"));
            // Reload makes the included history classes and the completions of the live classes
            // part of app.Metadata.
            app.Reload();
            generated = new XmlDocument();
            // Everything before the first <obnodex, such as an XML declaration, is cut off before
            // LoadXml; if the marker were absent, IndexOf would give -1 and Substring would throw.
            generated.LoadXml(text.Substring(text.IndexOf("<obnodex")));
            return app;
        }

        [Fact]
        public void GeneratedMetadataHasTwinsCompletionsDeniesAndTrackedLinks()
        {
            XmlDocument generated;
            DataApplication app = HistoryApp(out generated);
            XmlElement root = generated.DocumentElement;
            // Each history class is the live class name with History appended, and original-class
            // points back to the live class.
            XmlElement order = (XmlElement)root.SelectSingleNode("class[@name='Sample/OrderHistory']");
            Assert.Equal("Sample/Order", order.GetAttribute("original-class"));
            // HistoryActualObject with purpose data ties each archive copy to its live object; the
            // second test queries copies by it.
            Assert.NotNull(order.SelectSingleNode("property[@name='HistoryActualObject'][@purpose='data']"));
            // reached through the association Customer and the children; Sample/Contract only links to orders
            Assert.NotNull(root.SelectSingleNode("class[@name='Sample/OrderLineHistory']/property[@name='Order'][@ref-class='Sample/OrderHistory']"));
            // A class that merely references a tracked class is not pulled into history by that
            // reference.
            Assert.Null(root.SelectSingleNode("class[@name='Sample/ContractHistory']"));
            // a deny on each class without owners and on each class below it
            Assert.Equal(new[] { "Sample/OrderHistory", "Sample/OrderHistory.Sample/OrderLineHistory", "Sample/CustomerHistory", "Sample/EmployeeHistory" },
                root.SelectNodes("deny").Cast<XmlElement>().Select(d => d.GetAttribute("class")));
            // the method of the history form is left only on the root class
            Assert.NotNull(root.SelectSingleNode("class[@name='Sample/Order'][@history-class='Sample/OrderHistory']/method[@name='ShowHistoryForm']"));
            // Sample/Customer gets a history-class attribute but no method element, unlike
            // Sample/Order.
            Assert.Null(root.SelectSingleNode("class[@name='Sample/Customer'][@history-class]/method"));
            // The customer's history class lists Sample/Order as linked through the order's
            // Customer property, with kind link and the default info class; GetInfoLinksXml in the
            // second test draws its customer entry from this.
            Assert.NotNull(root.SelectSingleNode("class[@name='Sample/CustomerHistory']/history-linked-class[@name='Sample/Order'][@property='Customer'][@kind='link'][@info-class='HistoryDefaultInfo']"));

            // once loaded, the completions are merged into the live classes
            MetadataClass customer = app.Metadata.Classes.Need("Sample/Customer");
            // SupportsHistory holds for a live class once the history-class attribute from the
            // generated file is merged into it.
            Assert.True(HistoryUtils.SupportsHistory(customer));
            Assert.Equal("Sample/CustomerHistory", customer.SourceNode.Attributes["history-class"].Value);
            // A history class itself reports no history support.
            Assert.False(HistoryUtils.SupportsHistory(app.Metadata.Classes.Need("Sample/OrderHistory")));
        }

        [Fact]
        public void TablesFilledArchiveCopiesAndInfoLinks()
        {
            XmlDocument generated;
            // The ids are captured inside the hook because the session there is disposed before
            // the test body runs.
            DataId orderId = null, customerId = null;
            DataApplication app = HistoryApp(out generated, a =>
            {
                using (DataSession session = a.CreateSession())
                {
                    // A customer, one order linked to it and two order lines are committed before
                    // generation, so the live tables have rows while the history tables start
                    // empty.
                    DataObject customer = session["Sample/Customer"].AddNew();
                    customer.SetString("Name", "Альфа");
                    DataObject order = session["Sample/Order"].AddNew();
                    order.SetString("Number", "1");
                    order.SetLink("Customer", customer);
                    order.GetChilds("Sample/OrderLine").AddNew().SetString("Product", "Чай");
                    order.GetChilds("Sample/OrderLine").AddNew().SetString("Product", "Сахар");
                    session.Commit();
                    orderId = order.Id;
                    customerId = customer.Id;
                }
            });
            var messages = new System.Collections.Generic.List<string>();
            // InitHistoryTables runs twice so that the assertions below can show the second pass
            // adds no further copies.
            HistoryUtils.InitHistoryTables(app, messages.Add);
            HistoryUtils.InitHistoryTables(app, messages.Add);
            // Progress is reported one string per call through the callback; the checked string
            // comes from the fill.
            Assert.Contains("Установка связей в архивных копиях.", messages);

            // This is the archive moment for the order change; the customer change below uses the
            // next day, which puts its info link after the order's.
            DateTime first = new DateTime(2024, 5, 1, 10, 0, 0);
            using (DataSession session = app.CreateSession())
            {
                // the second fill adds nothing: one current copy, linked to the customer's current copy, with both lines
                DataObjectList copies = session["Sample/OrderHistory"].Query("", "HistoryActualObject='" + orderId + "'");
                DataObject copy = Assert.Single(copies.Cast<DataObject>());
                // A null HistoryEndDate marks the current copy.
                Assert.True(copy["HistoryEndDate"].IsNull);
                // The copy's Customer link points at the customer's history copy, not at the live
                // customer, and that copy's HistoryActualObject carries the live customer id.
                Assert.Equal(customerId.ToString(), copy.GetLink("Customer").GetString("HistoryActualObject"));
                // The two order lines are copied as history children of the order's copy.
                Assert.Equal(2, copy.GetChilds("Sample/OrderLineHistory").Count);

                DataObject order = session["Sample/Order"][orderId];
                order.SetString("Number", "1a");
                // PutObjectToArchive is called after the change and before Commit; it returns a
                // new current copy with the new number, beginning at the given moment, and the
                // copy from the fill is closed at that same moment.
                DataObject current = HistoryUtils.PutObjectToArchive(order, first);
                session.Commit();
                Assert.Equal("1a", current.GetString("Number"));
                Assert.Equal(first, current.GetDateTime("HistoryBeginDate"));
                Assert.Equal(2, current.GetChilds("Sample/OrderLineHistory").Count);
            }
            // A new session reads what the previous one committed.
            using (DataSession session = app.CreateSession())
            {
                DataObject order = session["Sample/Order"][orderId];
                // The current copy is left out here: the single result is the copy from the fill,
                // now ended at the archive moment, while GetCurrentArcCopyOfActualObject gives the
                // new one.
                DataObject closed = Assert.Single(HistoryUtils.GetArcCopiesOfActualObject(order).Cast<DataObject>());
                Assert.Equal(first, closed.GetDateTime("HistoryEndDate"));
                Assert.Equal("1a", HistoryUtils.GetCurrentArcCopyOfActualObject(order).GetString("Number"));

                // the customer's change shows in the order's history (track-changes Customer)
                DataObject customer = session["Sample/Customer"][customerId];
                customer.SetString("Name", "Бета");
                // Archiving the customer a day later gives the order a second info link, because
                // the order tracks changes of its Customer.
                HistoryUtils.PutObjectToArchive(customer, first.AddDays(1));
                session.Commit();
            }
            using (DataSession session = app.CreateSession())
            {
                // Info links are requested by class metadata and id rather than by a loaded
                // object.
                XmlElement links = HistoryUtils.GetInfoLinksXml(session, app.Metadata.Classes.Need("Sample/Order"), orderId).DocumentElement;
                // ActualObjectExists is the text true because the live order still exists.
                Assert.Equal("true", links.GetAttribute("ActualObjectExists"));
                XmlElement[] items = links.SelectNodes("InfoLink").Cast<XmlElement>().ToArray();
                // The two links come in date order: first the order's own archived change, with an
                // empty LinkedClass and its end date in ISO form; then the customer's change,
                // named by the customer history class and the info class from the generated
                // metadata, whose TargetObjectView shows the order by its current number.
                Assert.Equal(2, items.Length);
                Assert.Equal("2024-05-01T10:00:00", items[0].GetAttribute("TargetEndDate"));
                Assert.Equal("", items[0].GetAttribute("LinkedClass"));
                Assert.Equal("Sample/CustomerHistory", items[1].GetAttribute("LinkedClass"));
                Assert.Equal("HistoryDefaultInfo", items[1].GetAttribute("InfoClass"));
                Assert.Equal("Заказ 1a", items[1].SelectSingleNode("TargetObjectView").InnerText);
            }
        }
    }
}
