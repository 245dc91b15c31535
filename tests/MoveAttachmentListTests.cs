/*
 * Tests the attachment-list mover program by running its Main on a fresh copy of the sample
 * application and checking both its console output and the _ObnoDexFileAttachments table. The
 * helpers create a customer, write an XML list into a subfolder named by the customer's id under
 * the customer class's attachment folder, and read the table back as pipe-joined strings. The
 * first test's first run creates the table and moves lists. Later plain runs are refused, and only
 * runs given AddFiles move new lists. The second test keeps a read open so the program's commit
 * fails, and checks that the list survives for a later run.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using Sydaza.ObnoDex.Runtime;
using Xunit;

namespace ObnoDex.Tests
{
    // 017 through its Main: the objects' _sys_attachment_list.xml files move into _ObnoDexFileAttachments.
    public class MoveAttachmentListTests
    {
        private static string Run(params string[] args)
        {
            string output;
            // The output holds everything the program wrote, and callers check it only by
            // substring; any arguments after the application id, such as AddFiles, pass through
            // unchanged.
            ConsoleProgram.Run("MoveSysAttachmentListXmlToDb", "MoveSysAttachmentListXmlToDb.Program", out output, args);
            return output;
        }

        // A new customer with an attachment list written in the given encoding; returns the list's file name.
        private static string AddCustomerWithList(string list, Encoding encoding, out DataId id)
        {
            using (DataSession session = new DataApplication(SampleApp.Id).CreateSession())
            {
                DataObject customer = session["Sample/Customer"].AddNew();
                // The customer is committed before its list is written, so the program finds a
                // stored object; a list under an id with no object is reported instead, as the
                // first test shows.
                session.Commit();
                id = customer.Id;
                return WriteList(session.Application, id.ToString(), list, encoding);
            }
        }

        private static string WriteList(DataApplication application, string objectId, string list, Encoding encoding)
        {
            string folder = Path.Combine(application.Settings.Attachments.GetClassFolder(application.Metadata.Classes.Need("Sample/Customer")), objectId);
            Directory.CreateDirectory(folder);
            string fileName = Path.Combine(folder, "_sys_attachment_list.xml");
            // With Encoding.UTF8 the file starts with a byte-order mark, while with windows-1251
            // it has neither a mark nor an XML declaration, so the program must read that encoding
            // from neither.
            File.WriteAllText(fileName, list, encoding);
            return fileName;
        }

        private static List<string> Rows()
        {
            List<string> result = new List<string>();
            // Ordering by FileName keeps rows in a stable order (a.txt, b.pdf, c.doc), which lets
            // the first test index the third row.
            using (DataSession session = new DataApplication(SampleApp.Id).CreateSession())
            using (IDataReader reader = session.Db.CreateCommand("SELECT [ObjectId], [ObjectClass], [ReadOnly], [FileName], [FileCaption], [Description], [CertSubject], [SigningTime], [UserAccount] FROM [_ObnoDexFileAttachments] ORDER BY [FileName]").ExecuteReader())
                while (reader.Read())
                {
                    object[] values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    // Dates are cut to minutes so SigningTime compares as text, and DBNull turns
                    // into an empty string, so a row with no optional values ends in four empty
                    // columns.
                    result.Add(string.Join("|", values.Select(v => v is DateTime ? ((DateTime)v).ToString("yyyy-MM-dd HH:mm") : v)));
                }
            return result;
        }

        [Fact]
        public void MovesListsRefusesSecondRunAndReportsMissingObjects()
        {
            // The copied Attachments folder is removed so that only the lists this test writes are
            // there to move.
            string attachments = Path.Combine(SampleApp.Copy(), "Web", "Attachments");
            if (Directory.Exists(attachments))
                Directory.Delete(attachments, true);
            DataId first, second;
            // The signing time given as 05.03.2024 10:30 comes back as 2024-03-05 10:30,
            // read-only='true' gives True, and the element text becomes the Description column.
            string firstList = AddCustomerWithList("<attachments><attachment file='a.txt' caption='Договор' read-only='true' signingTime='05.03.2024 10:30' certSubject='CN=Иванов' userAccount='manager'>Поставка</attachment><attachment file='b.pdf' caption='Скан'/></attachments>", Encoding.UTF8, out first);
            WriteList(new DataApplication(SampleApp.Id), "0000ZZZZZZZZ", "<attachments/>", Encoding.UTF8);

            Assert.Contains("Не существует объекта Sample/Customer[0000ZZZZZZZZ]", Run(SampleApp.Id));
            Assert.False(File.Exists(firstList));
            // The second attachment has no read-only, description, certificate, time or account,
            // so its row has False and four empty columns.
            Assert.Equal(new[] { first + "|Sample/Customer|True|a.txt|Договор|Поставка|CN=Иванов|2024-03-05 10:30|manager", first + "|Sample/Customer|False|b.pdf|Скан||||" }, Rows());

            // The table exists now: only AddFiles moves new lists, here one in windows-1251 without a declaration.
            string secondList = AddCustomerWithList("<attachments><attachment file='c.doc' caption='Счёт'/></attachments>", Encoding.GetEncoding(1251), out second);
            // This run is refused because the table already exists, and the new list stays on
            // disk.
            Assert.Contains("В БД уже существует таблица _ObnoDexFileAttachments", Run(SampleApp.Id));
            Assert.True(File.Exists(secondList));
            Run(SampleApp.Id, "AddFiles");
            Assert.False(File.Exists(secondList));
            // The caption written in windows-1251 reads back unchanged, and as c.doc it sorts
            // third.
            Assert.Equal(second + "|Sample/Customer|False|c.doc|Счёт||||", Rows()[2]);
        }

        [Fact]
        public void KeepsTheListWhenTheCommitFails()
        {
            string folder = SampleApp.Copy(), dbInfo = Path.Combine(folder, "Meta", "_db_info.xml");
            if (Directory.Exists(Path.Combine(folder, "Web", "Attachments")))
                Directory.Delete(Path.Combine(folder, "Web", "Attachments"), true);
            // A busy database makes the commit fail after a second.
            File.WriteAllText(dbInfo, File.ReadAllText(dbInfo).Replace("Data Source=sample.db", "Data Source=sample.db;Default Timeout=1"));
            // The first run creates the table while no lists exist, so the later AddFiles runs
            // start with an empty table.
            Run(SampleApp.Id);
            DataId id;
            string list = AddCustomerWithList("<attachments><attachment file='a.txt' caption='Договор'/></attachments>", Encoding.UTF8, out id);
            // Holding this reader open is what keeps the program's commit from finishing within
            // the one-second timeout.
            using (DataSession session = new DataApplication(SampleApp.Id).CreateSession())
            using (IDataReader reader = session.Db.CreateCommand("SELECT [ID] FROM [Sample_Customer]").ExecuteReader())
            {
                // An unfinished read: the inserts are made, the commit cannot be.
                Assert.True(reader.Read());
                // The error message names the object whose list could not be moved.
                Assert.Contains("При обработке прикрепленных файлов объекта Sample/Customer[" + id + "] произошла ошибка", Run(SampleApp.Id, "AddFiles"));
            }
            Assert.True(File.Exists(list));
            // Nothing stays in the table after the failed commit, so the list file and the
            // database still agree.
            Assert.Empty(Rows());
            // The reader is closed by now, so the same run succeeds and moves the list that was
            // kept.
            Run(SampleApp.Id, "AddFiles");
            Assert.False(File.Exists(list));
            Assert.Equal(new[] { id + "|Sample/Customer|False|a.txt|Договор||||" }, Rows());
        }
    }
}
