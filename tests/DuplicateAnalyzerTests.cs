using System.Collections.Generic;
using DuplicateAnalyzeClassLibrary;
using Sydaza.ObnoDex.Runtime;
using Xunit;

namespace ObnoDex.Tests
{
    // 003: duplicates found by chosen properties, the etalon chosen by external links, links re-pointed and duplicates deleted.
    public class DuplicateAnalyzerTests
    {
        [Fact]
        public void DuplicatesAreFoundAndReplacedByEtalon()
        {
            SampleApp.Copy();
            DataApplication app = new DataApplication(SampleApp.Id);
            DataId first, second, order1, order2;
            using (DataSession session = app.CreateSession())
            {
                DataObject a1 = NewCustomer(session, "Альфа");
                DataObject a2 = NewCustomer(session, "альфа");
                NewCustomer(session, "Бета");
                order1 = NewOrder(session, "Customer", a1);
                order2 = NewOrder(session, "Customer", a2);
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

                string log = DataTree.RemoveDuplicates(session,
                    new List<KeyValuePair<DataTree, DataTreeList>> { new KeyValuePair<DataTree, DataTreeList>(etalon, group) }, p => { });
                Assert.Contains("old-id='" + first + "' new-id='" + second + "'", log);
                session.Commit();
            }

            using (DataSession session = app.CreateSession())
            {
                Assert.True(session["Sample/Customer"][first].IsError);
                Assert.Equal(second, session["Sample/Order"][order1].GetLink("Customer").Id);
                Assert.Equal(second, session["Sample/Order"][order2].GetLink("Customer").Id);
                Assert.Equal(2, session["Sample/Customer"].Query("").Count);
            }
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
            return order.Id;
        }
    }
}
