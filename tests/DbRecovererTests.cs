/*
 * Damages two orders in the sample database with raw SQL: one loses its customer row and the other
 * its RecipientKind selector. DbRecoverer.Check then runs on Sample/Order first without and then
 * with selector repair, and SetBrokenAssociationToNull runs last. With repair on, only the
 * dangling link stays reported. Clearing sets that link to NULL while the repaired link keeps its
 * customer.
 */
using Sydaza.ObnoDex.Management;
using Sydaza.ObnoDex.Runtime;
using Xunit;

namespace ObnoDex.Tests
{
    // 008: broken links found by SQL over the class tables, selectors repaired, broken links set to NULL.
    public class DbRecovererTests
    {
        [Fact]
        public void BrokenLinksAreFoundRepairedAndCleared()
        {
            SampleApp.Copy();
            DataApplication app = new DataApplication(SampleApp.Id);
            DataId broken, unselected, customerId;
            // Both links are committed while valid, and the damage is done afterwards by SQL
            // outside the session's objects.
            using (DataSession session = app.CreateSession())
            {
                DataObject customer = session["Sample/Customer"].AddNew();
                DataObject gone = session["Sample/Customer"].AddNew();
                DataObject order = session["Sample/Order"].AddNew();
                order.SetLink("Customer", gone);
                DataObject other = session["Sample/Order"].AddNew();
                other.SetLink("Recipient", customer);
                session.Commit();
                broken = order.Id;
                unselected = other.Id;
                customerId = customer.Id;
                // Deleting the row leaves the order's Customer field holding an id that no
                // customer row has.
                session.Db.Execute("DELETE FROM [Sample_Customer] WHERE [ID] = '" + gone.Id + "'");
                session.Db.Execute("UPDATE [Sample_Order] SET [RecipientKind] = NULL WHERE [ID] = '" + other.Id + "'");
            }

            DbRecoverer recoverer = new DbRecoverer(app);
            BrokenLinkList links = new BrokenLinkList();
            int fixedSelectors;
            // without repairing, the link whose selector names no class is reported as broken too
            BrokenLinkList unrepaired = new BrokenLinkList();
            recoverer.Check(app.Metadata.Classes.Need("Sample/Order"), unrepaired, false, out fixedSelectors);
            Assert.Equal(0, fixedSelectors);
            Assert.Equal(2, unrepaired.Count);
            Assert.Equal(new[] { broken.ToString(), unselected.ToString() }, new[] { unrepaired[0].Id, unrepaired[1].Id });

            // With repair on, the cleared selector is repaired and counted in fixedSelectors,
            // which leaves only the deleted customer's link in the list.
            recoverer.Check(app.Metadata.Classes.Need("Sample/Order"), links, true, out fixedSelectors);
            Assert.Equal(1, fixedSelectors);
            BrokenLink link = Assert.Single(links.ToArray(typeof(BrokenLink)) as BrokenLink[]);
            Assert.Equal(broken.ToString(), link.Id);
            Assert.Equal("Customer", link.Association.Property.Name);

            // Only the links collected in the list are set to NULL, which here means the Customer
            // link of the broken order.
            recoverer.SetBrokenAssociationToNull(links);
            using (DataSession session = app.CreateSession())
            {
                Assert.True(session["Sample/Order"][broken].GetLink("Customer").IsNull);
                Assert.Equal(customerId, session["Sample/Order"][unselected].GetLink("Recipient").Id);
            }
        }
    }
}
