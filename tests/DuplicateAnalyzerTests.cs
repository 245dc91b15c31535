/*
 * Runs DuplicateAnalyzer and DataTree against the sample database. Each test builds data in one
 * session and checks the results in new sessions. The error tests read the XML files written to
 * the Log folder beside the executable, which is deleted first so each test sees only its own
 * files. The last test checks how LongOperation's text behaves with nested Begin and End calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using AccountingCardManagement.Client;
using DuplicateAnalyzeClassLibrary;
using Sydaza.ObnoDex.Runtime;
using Xunit;

namespace ObnoDex.Tests
{
    // 003: duplicates found by chosen properties, the etalon chosen by external links, links re-pointed and duplicates deleted;
    // an error with markup is logged and reaches the caller, logs are written without a Log folder, nested long operations.
    public class DuplicateAnalyzerTests
    {
        [Fact]
        public void DuplicatesAreFoundAndReplacedByEtalon()
        {
            SampleApp.Copy();
            DataApplication app = new DataApplication(SampleApp.Id);
            // Ids are kept in locals because every check runs in a later session.
            DataId first, second, order1, order2;
            using (DataSession session = app.CreateSession())
            {
                DataObject a1 = NewCustomer(session, "Альфа");
                DataObject a2 = NewCustomer(session, "альфа");
                NewCustomer(session, "Бета");
                order1 = NewOrder(session, "Customer", a1);
                order2 = NewOrder(session, "Customer", a2);
                // a2 is also a Recipient, so it has two incoming links against a1's one.
                NewOrder(session, "Recipient", a2);
                session.Commit();
                first = a1.Id;
                second = a2.Id;
            }

            using (DataSession session = app.CreateSession())
            {
                MetadataClass customerClass = app.Metadata.Classes.Need("Sample/Customer");
                SearchCriteria criteria = new SearchCriteria(customerClass);
                criteria.Properties.Add(customerClass.Properties.Need("Name"));
                // Case-insensitive grouping puts Альфа and альфа in one group; the single Бета
                // forms no group. The progress callback is ignored.
                List<DataTreeList> groups = new DuplicateAnalyzer().LoadGroupedDataObjects(session, criteria, p => { });
                DataTreeList group = Assert.Single(groups);
                Assert.Equal(2, group.Count);

                // Both have the same filled properties; the second has more links (customer and recipient).
                DataTree etalon = DuplicateAnalyzer.GetEtalon(session, group);
                Assert.Equal(second, etalon.Data.Id);

                // The replace journal lists the group without the etalon (the trees are equal: removed by object).
                DataTreeList removing = new DataTreeList();
                removing.AddRange(group);
                removing.Remove(etalon.Data);
                Assert.Equal(first, Assert.Single(removing).Data.Id);

                // Takes pairs of etalon and whole group, and returns an XML journal with old-id
                // and new-id for each replaced object.
                string log = DataTree.RemoveDuplicates(session,
                    new List<KeyValuePair<DataTree, DataTreeList>> { new KeyValuePair<DataTree, DataTreeList>(etalon, group) }, p => { });
                Assert.Contains("old-id='" + first + "' new-id='" + second + "'", log);
                // Nothing reaches the database until this Commit.
                session.Commit();
            }

            using (DataSession session = app.CreateSession())
            {
                // The removed customer's lookup is an error, both orders now point to the etalon,
                // and only the etalon and Бета remain.
                Assert.True(session["Sample/Customer"][first].IsError);
                Assert.Equal(second, session["Sample/Order"][order1].GetLink("Customer").Id);
                Assert.Equal(second, session["Sample/Order"][order2].GetLink("Customer").Id);
                Assert.Equal(2, session["Sample/Customer"].Query("").Count);
            }
        }

        [Fact]
        public void ErrorWithMarkupIsLoggedAndReachesTheCaller()
        {
            SampleApp.Copy();
            DataApplication app = new DataApplication(SampleApp.Id);
            // Deleted first so the only file found afterwards comes from this error.
            string log = DeleteLogFolder();
            using (DataSession session = app.CreateSession())
            {
                NewCustomer(session, "Альфа");
                session.Commit();

                // An error whose message has markup is logged as text and reaches the caller as it was.
                SearchCriteria criteria = new SearchCriteria(app.Metadata.Classes.Need("Sample/Customer"));
                // The criteria have no properties, and the progress callback throws; the analyser
                // logs the error and lets the same exception out.
                Exception error = Assert.Throws<InvalidOperationException>(() => new DuplicateAnalyzer().LoadGroupedDataObjects(session, criteria,
                    p => { throw new InvalidOperationException("<b>x</b> & y"); }));
                Assert.Equal("<b>x</b> & y", error.Message);
                XmlDocument errorLog = new XmlDocument();
                // Exactly one log file; the markup in the message is stored as text, not as
                // elements.
                errorLog.Load(Assert.Single(Directory.GetFiles(log)));
                Assert.Equal("<b>x</b> & y", errorLog.DocumentElement.InnerText.Trim());
            }
        }

        [Fact]
        public void LogsAreWrittenWithoutALogFolder()
        {
            string meta = Path.Combine(SampleApp.Copy(), "Meta", "meta-app.xml");
            // Appends a Sample/Folder class whose aggregation link Parent points to its own class.
            File.WriteAllText(meta, File.ReadAllText(meta).Replace("</meta>",
                "<class name=\"Sample/Folder\" caption=\"Папка\"><property name=\"Name\" caption=\"Имя\" data-type=\"string\" data-length=\"100\"/>" +
                "<property name=\"Parent\" caption=\"Папка\" purpose=\"aggregation\" ref-class=\"Sample/Folder\"/></class></meta>"));
            DataApplication app = new DataApplication(SampleApp.Id);
            DataId id;
            using (DataSession session = app.CreateSession())
            {
                DataObject folder = session["Sample/Folder"].AddNew();
                folder.SetString("Name", "Папка");
                // The folder is its own parent, which makes a cycle of length one.
                folder.SetLink("Parent", folder);
                session.Commit();
                id = folder.Id;
            }

            string log = DeleteLogFolder();
            using (DataSession session = app.CreateSession())
            {
                // The folder is its own child: the circular reference is logged and the tree filled.
                DataTree tree = new DataTree(session["Sample/Folder"][id]);
                // FillNotNullValues ends despite the cycle and logs it under an element named
                // after the class with "/" replaced by "_".
                tree.FillNotNullValues();
                Assert.True(tree.IsFull);
                XmlDocument circleLog = new XmlDocument();
                circleLog.Load(Assert.Single(Directory.GetFiles(log)));
                Assert.Equal(id.ToString(), circleLog.SelectSingleNode("CircleRefList/Sample_Folder/@id").Value);

                // A path without its property fails to read: the cell shows the error.
                DeleteLogFolder();
                // A NavigationPath with no property gives the {!!ERROR!!} marker instead of
                // throwing.
                Assert.Equal("{!!ERROR!!}", new NavigationPath().GetStrings(tree));
                Assert.Single(Directory.GetFiles(log));
            }
        }

        [Fact]
        public void NestedLongOperationEndsWithTheOuter()
        {
            LongOperation.Begin("Загрузка");
            LongOperation.Begin("Поиск");
            // After the inner End the text stays "Поиск" and is not restored to "Загрузка"; only
            // the outer End clears it to "".
            LongOperation.End();
            Assert.Equal("Поиск", LongOperation.Text);
            LongOperation.End();
            Assert.Equal("", LongOperation.Text);
        }

        // The Log folder beside the program, where 003 writes its logs; deleted to start without it.
        private static string DeleteLogFolder()
        {
            // Application.ExecutablePath is the process running the tests, so the folder sits
            // beside the test runner.
            string log = Path.Combine(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath), "Log");
            if (Directory.Exists(log))
                Directory.Delete(log, true);
            return log;
        }

        private static DataObject NewCustomer(DataSession session, string name)
        {
            DataObject customer = session["Sample/Customer"].AddNew();
            customer.SetString("Name", name);
            return customer;
        }

        private static DataId NewOrder(DataSession session, string linkName, DataObject customer)
        {
            DataObject order = session["Sample/Order"].AddNew();
            order.SetLink(linkName, customer);
            // The id is read before the commit and used in later sessions, so AddNew has already
            // assigned it.
            return order.Id;
        }
    }
}
