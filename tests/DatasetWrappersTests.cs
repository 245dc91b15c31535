using System.Data;
using System.Linq;
using Sydaza.ObnoDex;
using Xunit;

namespace ObnoDex.Tests
{
    // 013's emitted wrappers (the interfaces of ServerWrappersTests) over ObnoDexDatasetSession and a DataSet.
    public class DatasetWrappersTests
    {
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
            data.Relations.Add("Customer", customers.Columns["ID"], orders.Columns["Customer"]);
            customers.Rows.Add("c1", "Альфа");
            orders.Rows.Add("o1", "7", 12.5m, "c1");
            orders.Rows.Add("o2", "8", null, null);
            ObnoDexDatasetSession session = new ObnoDexDatasetSession(data);

            IOrder order = session.Get<IOrder>("o1");
            Assert.Equal("Альфа", order.Customer.Name);
            Assert.Equal(12.5m, order.Amount);
            Assert.Equal("o1", order.ToString());
            Assert.Null(order.ToString("full"));
            order.Number = "9";
            Assert.Equal("9", orders.Rows.Find("o1")["Number"]);

            IOrder second = session.Query<IOrder>("Number = '8'").Single();
            Assert.True(second.Customer.IsNull);
            Assert.Null(second.Amount);
            Assert.True(order.Equals(session.Get<IOrder>(orders.Rows[0])));
            Assert.False(order.Equals(second));
            Assert.False(session.Get<ICustomer>("c1").Equals(session.Get<ICustomer>(orders.Rows[0])));

            IOrder none = session.Get<IOrder>("none");
            Assert.True(none.IsNull);
            Assert.True(none.Equals(second.Customer));
            Assert.False(none.Equals("o1"));
        }
    }
}
