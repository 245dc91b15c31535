/*
 * Works with typed Order, Customer and OrderLine wrappers. Over the database, three server
 * sessions in turn create an order, then reread and update it by the saved id, then query it. The
 * program then builds a DataSet with tables named after the classes and reads and edits orders
 * through ObnoDexDatasetSession.
 */
using System;
using System.Data;
using System.Linq;
using ObnoDex.Data.Sample;
using Sydaza.ObnoDex;
using Sydaza.ObnoDex.Runtime;

namespace ObnoDex.Examples.Wrappers
{
	// Typed wrappers (013) of the sample application's classes: first over the application's database
	// through ObnoDexServerSession (OBNODEX_ROOT names the folder that holds Sample), then over a DataSet.
	public static class Program
	{
		public static void Main()
		{
			string orderId;
			// Each server session is opened for application "sample" as user manager. Each block
			// commits through DataSession before it disposes the session.
			using (ObnoDexServerSession session = new ObnoDexServerSession("sample", "manager"))
			{
				Customer customer = session.AddNew<Customer>();
				customer.Name = "Альфа";
				customer.Kind = 2;
				Order order = session.AddNew<Order>();
				order.Number = "1";
				order.Date = new DateTime(2024, 5, 6);
				order.Customer = customer;
				AddLine(order, "Чай", 2, 3.5m);
				AddLine(order, "Сахар", 1, 2m);
				session.DataSession.Commit();
				// The id is kept after the commit so that the next session can reload the same
				// order with Get.
				orderId = order.Id;
				Console.WriteLine("Добавлен заказ: {0} (id {1}), строк: {2}", order, order.Id, order.Lines.Count);
			}

			using (ObnoDexServerSession session = new ObnoDexServerSession("sample", "manager"))
			{
				Order order = session.Get<Order>(orderId);
				Console.WriteLine("Прочитан: {0}; клиент: {1}, вид {2}", order.Full, order.Customer.Name, order.Customer.Kind);
				foreach (OrderLine line in order.Lines)
					Console.WriteLine("  {0} x {1} по {2}", line.Product, line.Quantity, line.Price);
				// Quantity times Price is a decimal?, and Sum skips null results. For the two
				// lines added above this gives 2 × 3.5 + 1 × 2 = 9.
				order.Amount = order.Lines.Sum(line => line.Quantity * line.Price);
				order.Closed = true;
				session.DataSession.Commit();
				Console.WriteLine("Изменён: сумма {0}, закрыт {1}", order.Amount, order.Closed);
			}

			using (ObnoDexServerSession session = new ObnoDexServerSession("sample", "manager"))
			{
				// The ? placeholders take "Альфа" and true in order, and the filter reaches the
				// customer's Name through the Customer link.
				foreach (Order order in session.Query<Order>("Customer.Name = ? and Closed = ?", "Альфа", true))
					Console.WriteLine("Запрос по клиенту: {0}, {1:d}, сумма {2}", order.ToString("full"), order.Date, order.Amount);
			}

			DataSet data = new DataSet();
			DataTable customers = AddTable(data, "Sample/Customer", "Name");
			DataTable orders = AddTable(data, "Sample/Order", "Number", "Customer");
			// The relation joins the ID key of customers to the Customer column of orders.
			data.Relations.Add("Customer", customers.Columns["ID"], orders.Columns["Customer"]);
			customers.Rows.Add("c1", "Бета");
			// Values follow the column order ID, Number, Customer. Order o2 gets a null Customer
			// for the IS NULL query below.
			orders.Rows.Add("o1", "2", "c1");
			orders.Rows.Add("o2", "3", null);
			ObnoDexDatasetSession dataset = new ObnoDexDatasetSession(data);
			Order first = dataset.Get<Order>("o1");
			first.Number = "2a";
			Console.WriteLine("DataSet: заказ {0} (строка {1}), клиент {2}", first.Number, first, first.Customer.Name);
			foreach (Order order in dataset.Query<Order>("Customer IS NULL"))
				Console.WriteLine("DataSet: заказ {0} без клиента: {1}", order.Number, order.Customer.IsNull);
		}

		private static void AddLine(Order order, string product, int quantity, decimal price)
		{
			OrderLine line = order.Lines.AddNew();
			line.Product = product;
			line.Quantity = quantity;
			line.Price = price;
		}

		// A table named after the class, with the key column ID and string columns named after properties.
		private static DataTable AddTable(DataSet data, string className, params string[] columns)
		{
			DataTable table = data.Tables.Add(className);
			// Columns.Add returns the new column, which becomes the primary key. Every column, ID
			// included, has the DataTable default type string.
			table.PrimaryKey = new[] { table.Columns.Add("ID") };
			foreach (string column in columns)
				table.Columns.Add(column);
			return table;
		}
	}
}
