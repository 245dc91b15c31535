/*
 * Checks wrappers built over a DataSet through ObnoDexDatasetSession. Tables are named after
 * classes, rows are keyed by an ID column, and links are followed through a DataRelation named
 * after the property. Wrappers are made for object interfaces, including a diamond of interfaces,
 * and for an abstract class outside ObnoDexObject. Property writes land directly in the DataRow.
 */
using System.Data;
using System.Linq;
using System.Reflection;
using Sydaza.ObnoDex;
using Sydaza.ObnoDex.Dataset.Wrappers;
using Sydaza.ObnoDex.Wrappers;
using Xunit;

namespace ObnoDex.Tests
{
    // Object interfaces over two levels, in a diamond: IOrderCard : INumbered, IPriced, each of them : IOrdered.
    public interface IOrdered : IObnoDexObject
    {
        /// <summary>
        /// Customer is declared once here, and IOrderCard reaches it through both INumbered and
        /// IPriced.
        /// </summary>
        ICustomer Customer { get; set; }
    }

    public interface INumbered : IOrdered
    {
        string Number { get; set; }
    }

    public interface IPriced : IOrdered
    {
        decimal? Amount { get; set; }
    }

    [ObnoDexClass("Sample/Order")]
    public interface IOrderCard : INumbered, IPriced
    {
    }

    // An abstract wrapper class that does not derive from ObnoDexObject.
    [ObnoDexClass("Sample/Customer")]
    public abstract class CustomerRecord
    {
        public abstract string Name { get; set; }
    }

    // 013's emitted wrappers (the interfaces of ServerWrappersTests) over ObnoDexDatasetSession and a DataSet.
    public class DatasetWrappersTests
    {
        /// <summary>
        /// Creates a table with a string ID primary key. Amount columns are decimal and all other
        /// columns strings, so a link column holds the target row's ID text.
        /// </summary>
        private static DataTable Table(DataSet data, string name, params string[] columns)
        {
            DataTable table = data.Tables.Add(name);
            table.PrimaryKey = new[] { table.Columns.Add("ID") };
            foreach (string column in columns)
                table.Columns.Add(column, column == "Amount" ? typeof(decimal) : typeof(string));
            return table;
        }

        [Fact]
        public void WrappersOverDataRows()
        {
            DataSet data = new DataSet();
            DataTable customers = Table(data, "Sample/Customer", "Name");
            DataTable orders = Table(data, "Sample/Order", "Number", "Amount", "Customer");
            // The relation named Customer joins the order's Customer column to the customer's ID,
            // and Customer on the wrapper is resolved through it.
            data.Relations.Add("Customer", customers.Columns["ID"], orders.Columns["Customer"]);
            customers.Rows.Add("c1", "Альфа");
            orders.Rows.Add("o1", "7", 12.5m, "c1");
            // This order has no amount and no customer, so it reads as a null Amount and a
            // null-object Customer.
            orders.Rows.Add("o2", "8", null, null);
            ObnoDexDatasetSession session = new ObnoDexDatasetSession(data);

            IOrder order = session.Get<IOrder>("o1");
            Assert.Equal("Альфа", order.Customer.Name);
            Assert.Equal(12.5m, order.Amount);
            Assert.Equal("o1", order.ToString());
            // ToString() without a view returns the row's id, while the named view returns null.
            Assert.Null(order.ToString("full"));
            order.Number = "9";
            Assert.Equal("9", orders.Rows.Find("o1")["Number"]);

            IOrder second = session.Query<IOrder>("Number = '8'").Single();
            // The ? placeholders are filled from the trailing arguments in order.
            Assert.Equal(new[] { "o1", "o2" }, session.Query<IOrder>("Number = ? OR Amount > ?", "8", 12m).Select(o => o.Id));
            Assert.True(second.Customer.IsNull);
            Assert.Null(second.Amount);
            Assert.True(order.Equals(session.Get<IOrder>(orders.Rows[0])));
            Assert.False(order.Equals(second));
            Assert.False(session.Get<ICustomer>("c1").Equals(session.Get<ICustomer>(orders.Rows[0])));

            // A diamond of object interfaces: IOrdered's members are emitted once (one cache field of its link).
            IOrderCard card = session.Get<IOrderCard>("o1");
            Assert.Equal("Альфа", card.Customer.Name);
            Assert.Equal(12.5m, card.Amount);
            Assert.Single(card.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic), f => f.Name == "_Cached_Customer");
            // A wrapper class outside ObnoDexObject.
            IObnoDexObject record = new WrapperFactory<IObnoDexDatasetObject, ObnoDexDatasetSession, DataRow, DatasetWrapperHelper>()
                .Get(typeof(CustomerRecord)).CreateInstance(session, customers.Rows[0]);
            Assert.Equal("Альфа", ((CustomerRecord)record).Name);
            Assert.Null(record.ToString("full"));

            // An id absent from the table gives a null object, which equals another null object
            // but not a plain string.
            IOrder none = session.Get<IOrder>("none");
            Assert.True(none.IsNull);
            Assert.True(none.Equals(second.Customer));
            Assert.False(none.Equals("o1"));
        }
    }
}
