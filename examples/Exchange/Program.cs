/*
 * Builds two copies of the sample application in a temporary folder, then drives three exchanges
 * between them. A password-protected zip package carries an order with its links, lines and file
 * from first to second. A message goes from first to second, and a confirmation file returns to
 * first. A generated document is stored against the imported order and its history is listed. Each
 * step opens its own session, and later steps read the files that earlier steps wrote.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ObnoDex.GeneratedDocsHistory;
using Sydaza.ObnoDex.Attachments;
using Sydaza.ObnoDex.Exchange;
using Sydaza.ObnoDex.Runtime;

namespace ExchangeExample
{
	/// <summary>
	/// Две копии учебного приложения (apps/Sample) во временной папке, приложения "first" и "second":
	/// пакет с объектами из first в second, сообщение из first в second и подтверждение обратно,
	/// сформированный документ в second и его история.
	/// </summary>
	static class Program
	{
		static void Main()
		{
			// A fresh GUID folder on each run keeps both copies and every exchange file apart from
			// earlier runs.
			string root = Path.Combine(Path.GetTempPath(), "obnodex-exchange-" + Guid.NewGuid().ToString("N"));
			// The variable is set before either DataApplication is created, so each one resolves
			// its id to the copy under root.
			Environment.SetEnvironmentVariable("OBNODEX_ROOT", root);
			DataApplication first = CopySample(root, "first");
			DataApplication second = CopySample(root, "second");
			Console.WriteLine("Приложения first и second в {0}", root);

			// Экспорт: заказ со строками, клиентом, менеджером и прикреплённым файлом.
			string package = Path.Combine(root, "package.zip");
			using (DataSession session = first.CreateSession("manager"))
			{
				DataObject order = session["Sample/Order"].AddNew();
				order.SetString("Number", "42");
				order.SetDateTime("Date", DateTime.Now);
				order.SetLink("Customer", NewNamed(session, "Sample/Customer", "ООО Ромашка"));
				order.SetLink("Manager", NewNamed(session, "Sample/Employee", "Иванов И. И."));
				foreach (string product in new[] { "Чай", "Кофе" })
					order.GetChilds("Sample/OrderLine").AddNew().SetString("Product", product);
				// This commit stores the order together with its new customer, manager and lines.
				// The attachment and the export below work on the stored order.
				session.Commit();
				string scan = Path.Combine(root, "scan.txt");
				File.WriteAllText(scan, "Скан договора");
				ObjectAttachments attachments = new ObjectAttachments(order);
				ObjectAttachment attachment = new ObjectAttachment("contract.txt", "Договор", "Скан договора");
				attachment.SetDataFile(scan);
				attachments.Add(attachment);
				attachments.Commit();
				DataExport export = new DataExport(session);
				export.AddObject(order);
				// The second argument is the package password, and the import must give the same
				// one to load the objects.
				export.SaveToZipFile(package, "secret");
				Console.WriteLine("first: заказ {0} ({1}) выгружен в {2}", order.GetString("Number"), order.Id, package);
			}

			// Импорт: неверный пароль не принимается, с верным объекты получают новые id.
			using (DataSession session = second.CreateSession("manager"))
			{
				try
				{
					// The wrong password is meant to throw. The catch prints the message so the
					// run can go on to the real import.
					new DataImport(session).LoadFromZipFile(package, "wrong");
				}
				catch (Exception e)
				{
					Console.WriteLine("second: пароль \"wrong\" не принят: {0}", e.Message);
				}
				// Export received only the order through AddObject, so element 0 is taken as the
				// order. The customer, manager, lines and attachments are all reached through it.
				DataObject order = new DataImport(session).LoadFromZipFile(package, "secret")[0];
				Console.WriteLine("second: заказ {0} ({1}), клиент {2}, менеджер {3}", order.GetString("Number"), order.Id,
					order.GetLink("Customer").GetString("Name"), order.GetLink("Manager").GetString("Name"));
				foreach (DataObject line in order.GetChilds("Sample/OrderLine"))
					Console.WriteLine("second:   строка {0}", line.GetString("Product"));
				foreach (FileAttachment attachment in order.Attachments)
					Console.WriteLine("second:   файл {0} \"{1}\": {2}", attachment.FileName, attachment.Caption, File.ReadAllText(
						Path.Combine(second.Settings.Attachments.GetClassFolder(order.Class), order.Id.ToString(), attachment.FileName)));

				// Сформированный документ по импортированному заказу и его история.
				GeneratedDoc doc = new GeneratedDoc("second", "OrderCard", "manager");
				List<string> images;
				// Save returns the document id and fills images through the out parameter. The XML
				// names photo.png in its Photo element.
				string docId = doc.Save("<Order><Number>42</Number><Photo>photo.png</Photo></Order>", order.Class.Name, order.Id.ToString(), out images);
				Console.WriteLine("second: документ {0} сохранён, изображения: {1}", docId, string.Join(", ", images));
				// The file content goes in as a Base64 string under the Photo field with the same
				// file name.
				doc.AddFileToDoc(docId, "Photo", "photo.png", Convert.ToBase64String(new byte[] { 137, 80, 78, 71 }));
				foreach (DocVersion version in doc.GetHistory(order.Class.Name, order.Id.ToString()))
					Console.WriteLine("second: документ OrderCard {0} от {1:dd.MM.yyyy HH:mm:ss}, {2}", version.Id, version.Date, version.User);
			}

			// Сообщение из first в second и подтверждение его получения.
			string toSecond = Path.Combine(root, "to-second.xml");
			string toFirst = Path.Combine(root, "to-first.xml");
			using (DataSession session = first.CreateSession("manager"))
			{
				// The message is never kept in a variable. It is created within the session and
				// stored by the next Commit.
				new OutputMessage(session) { Caption = "Заказ 42", Receiver = "second", Theme = "orders", ContentBytes = System.Text.Encoding.UTF8.GetBytes("Отгрузить заказ 42") };
				session.Commit();
				// Unsent messages for every receiver that GetUnsentReceivers returns are written
				// to toSecond.
				OutputMessage.SaveUnsentToFile(session, toSecond, OutputMessage.GetUnsentReceivers(session));
				Console.WriteLine("first: сообщение для second записано в {0}", toSecond);
			}
			using (DataSession session = second.CreateSession("manager"))
			{
				InputMessage.LoadIncomingFromFile(session, toSecond);
				session.Commit();
				foreach (InputMessage message in InputMessage.GetUnhandledMessages(session, "orders"))
				{
					Console.WriteLine("second: сообщение \"{0}\" от {1}: {2}", message.Caption, message.Sender, System.Text.Encoding.UTF8.GetString(message.ContentBytes));
					// Marking the message handled keeps it out of later GetUnhandledMessages calls
					// for the orders theme, once the commit below runs.
					message.MarkHandled();
				}
				// This writes the file that first loads next. Afterwards first's output messages
				// report Sent and ReceiveDate.
				OutputMessage.SaveUnsentToFile(session, toFirst, "first");
				session.Commit();
			}
			using (DataSession session = first.CreateSession("manager"))
			{
				InputMessage.LoadIncomingFromFile(session, toFirst);
				session.Commit();
				// The empty filter lists every output message in first, with its delivery fields
				// as updated by the load above.
				foreach (DataObject message in session[OutputMessage.ClassName].Query(""))
					Console.WriteLine("first: сообщение \"{0}\" доставлено: {1}, получено {2:dd.MM.yyyy HH:mm:ss}", message.GetString("Caption"), message.GetBoolean("Sent"), message.GetDateTime("ReceiveDate"));
			}
		}

		/// <summary>
		/// The new object gets only a Name and is not committed here; the caller's session.Commit
		/// stores it.
		/// </summary>
		static DataObject NewNamed(DataSession session, string className, string name)
		{
			DataObject obj = session[className].AddNew();
			obj.SetString("Name", name);
			return obj;
		}

		/// <summary>Копия apps/Sample в root/id со своим id приложения и адресом обмена (и своей базой).</summary>
		static DataApplication CopySample(string root, string id)
		{
			// Starts from the program folder and climbs until a directory contains apps/Sample.
			string source = AppDomain.CurrentDomain.BaseDirectory;
			while (!Directory.Exists(Path.Combine(source, "apps", "Sample")))
				source = Path.GetDirectoryName(source.TrimEnd(Path.DirectorySeparatorChar));
			source = Path.Combine(source, "apps", "Sample");
			foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
			{
				// Database files are skipped, so each copy starts without the source's data files.
				if (file.EndsWith(".db"))
					continue;
				// The part of the path after source and its separator keeps the subfolder layout
				// under root/id.
				string copy = Path.Combine(root, id, file.Substring(source.Length + 1));
				Directory.CreateDirectory(Path.GetDirectoryName(copy));
				File.Copy(file, copy);
			}
			foreach (string settings in new[] { "_db_info.xml", "_config.xml" })
			{
				string copy = Path.Combine(root, id, "Meta", settings);
				// Replaces the sample text inside the id and uri elements with the copy's id. For
				// "second" this gives <id>second</id> and <uri>second</uri>, so each copy has its
				// own application id and exchange address.
				File.WriteAllText(copy, File.ReadAllText(copy).Replace("<id>sample</id>", "<id>" + id + "</id>").Replace("<uri>sample</uri>", "<uri>" + id + "</uri>"));
			}
			return new DataApplication(id);
		}
	}
}
