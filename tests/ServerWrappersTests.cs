/*
 * Declares typed interfaces for three sample classes and tests the wrappers that
 * ObnoDexServerSession builds over them. Each interface is mapped to its class by ObnoDexClass,
 * and its properties are matched by name unless an attribute binds them to a view or to a null
 * check. The test uses three sessions in order: create and commit an order with a customer and a
 * line, read it back and query it, then delete the line and clear the customer. A last session
 * checks the result.
 */
using System;
using System.Linq;
using Sydaza.ObnoDex;
using Sydaza.ObnoDex.Runtime;
using Xunit;

namespace ObnoDex.Tests
{
    [ObnoDexClass("Sample/Customer")]
    public interface ICustomer : IObnoDexObject
    {
        string Name { get; set; }
        /// <summary>
        /// Nullable value types let unset fields read as null, as Closed does after reload.
        /// </summary>
        int? Kind { get; set; }
    }

    [ObnoDexClass("Sample/OrderLine")]
    public interface IOrderLine : IObnoDexObject
    {
        string Product { get; set; }
        int? Quantity { get; set; }
        /// <summary>
        /// Points back to the owning order; adding a line through the order's Lines fills it, which
        /// the test checks by comparing ids.
        /// </summary>
        IOrder Order { get; set; }
    }

    [ObnoDexClass("Sample/Order")]
    public interface IOrder : IObnoDexObject
    {
        string Number { get; set; }
        DateTime? Date { get; set; }
        decimal? Amount { get; set; }
        bool? Closed { get; set; }
        ICustomer Customer { get; set; }
        /// <summary>
        /// The list has no setter, so lines are added through its AddNew.
        /// </summary>
        ObnoDexChildList<IOrderLine> Lines { get; }
        /// <summary>
        /// Reads the class's "full" view text rather than a field, while ToString gives a shorter
        /// text.
        /// </summary>
        [ObnoDexObjectView("full")]
        string Full { get; }
        /// <summary>
        /// True while Notes holds no value; Notes is never set in the test.
        /// </summary>
        [ObnoDexProperty("Notes", ObnoDexPropertyBinding.IsNull)]
        bool NotesIsNull { get; }
    }

    // 013's typed wrappers (emitted at run time) over ObnoDexServerSession and the data layer.
    public class ServerWrappersTests
    {
        [Fact]
        public void WrappersCreateQueryAndNavigate()
        {
            SampleApp.Copy();
            string id;
            using (ObnoDexServerSession session = new ObnoDexServerSession(SampleApp.Id, "manager"))
            {
                IOrder order = session.AddNew<IOrder>();
                order.Number = "7";
                order.Date = new DateTime(2024, 5, 6);
                order.Amount = 12.5m;
                // An unset reference gives a wrapper whose IsNull is true rather than a null, so
                // IsNull can be read without a null check.
                Assert.True(order.Customer.IsNull);
                ICustomer customer = session.AddNew<ICustomer>();
                customer.Name = "Альфа";
                order.Customer = customer;
                IOrderLine line = order.Lines.AddNew();
                line.Product = "Чай";
                line.Quantity = 2;
                Assert.Equal(order.Id, line.Order.Id);
                // The wrappers have no commit of their own, so changes are saved through the
                // underlying DataSession.
                session.DataSession.Commit();
                id = order.Id;
            }

            using (ObnoDexServerSession session = new ObnoDexServerSession(SampleApp.Id, "manager"))
            {
                IOrder order = session.Get<IOrder>(id);
                Assert.Equal(new DateTime(2024, 5, 6), order.Date);
                Assert.Equal(12.5m, order.Amount);
                Assert.Null(order.Closed);
                Assert.True(order.NotesIsNull);
                Assert.Equal("Альфа", order.Customer.Name);
                Assert.Equal("Заказ 7 клиента Альфа", order.Full);
                Assert.Equal("Заказ 7", order.ToString());
                Assert.Equal(2, order.Lines.Single().Quantity);
                // The filter's question mark is filled by the following argument.
                Assert.Equal(id, session.Query<IOrder>("[Number] = ?", "7").Single().Id);
                int count;
                // This query overload takes a page size and reports the total number of matches
                // through count.
                Assert.Single(session.Query<IOrder>(10, out count, null, null).ToList());
                Assert.Equal(1, count);

                order.Lines.First.Delete();
                // Assigning null clears the reference, and after reload it reads as a wrapper with
                // IsNull again.
                order.Customer = null;
                session.DataSession.Commit();
            }

            using (ObnoDexServerSession session = new ObnoDexServerSession(SampleApp.Id, "manager"))
            {
                IOrder order = session.Get<IOrder>(id);
                Assert.Equal(0, order.Lines.Count);
                Assert.True(order.Customer.IsNull);
                // Clearing the order's reference does not delete the customer, so it is still
                // found.
                Assert.Single(session.GetAll<ICustomer>());
            }
        }
    }
}
