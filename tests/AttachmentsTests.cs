/*
 * Checks that object attachments write a database row and a file in the object's folder. The first
 * test adds a file to a new customer, checks where the file lands, then edits the caption in a
 * session opened with no account and reads the attachment back as XML. The second test makes a
 * Commit fail because the source file is missing, creates the file and commits again, so that the
 * row is still inserted.
 */
using System.IO;
using System.Linq;
using System.Xml;
using Sydaza.ObnoDex.Attachments;
using Sydaza.ObnoDex.Runtime;
using Xunit;

namespace ObnoDex.Tests
{
    // Attachments: rows of _ObnoDexFileAttachments (the table 017 creates) and files in the object's folder.
    public class AttachmentsTests
    {
        [Fact]
        public void AttachmentsAreStoredAndListed()
        {
            string folder = SampleApp.Copy();
            DataApplication app = new DataApplication(SampleApp.Id);
            string source = Path.GetTempFileName();
            File.WriteAllText(source, "данные");
            DataId id;
            using (DataSession session = app.CreateSession("manager"))
            {
                // The attachments table is absent in a fresh copy, and the attachments' Commit
                // below still succeeds.
                Assert.False(session.Db.TableExists("_ObnoDexFileAttachments"));
                DataObject customer = session["Sample/Customer"].AddNew();
                // The customer is committed first, so it has the id that the attachment's folder
                // is named after.
                session.Commit();
                id = customer.Id;
                ObjectAttachments attachments = new ObjectAttachments(customer);
                ObjectAttachment attachment = new ObjectAttachment("a.txt", "Договор", "Скан");
                attachment.SetDataFile(source);
                attachments.Add(attachment);
                attachments.Commit();
            }
            // The file lies under Web/Attachments, in a folder named after the data type with "/"
            // turned into "_", then in a folder named after the object's id.
            Assert.Equal("данные", File.ReadAllText(Path.Combine(folder, "Web", "Attachments", "Sample_Customer", id.ToString(), "a.txt")));

            using (DataSession session = app.CreateSession())
            {
                DataObject customer = session["Sample/Customer"][id];
                ObjectAttachments attachments = new ObjectAttachments(customer);
                // FindByFileName finds "a.txt" by "A.TXT".
                attachments.FindByFileName("A.TXT").Caption = "Договор 2";
                attachments.Commit();
                XmlElement element = new XmlDocument().CreateElement("attachment");
                customer.Attachments.Single().SaveToXml(element);
                Assert.Equal("a.txt", element.GetAttribute("file"));
                Assert.Equal("Договор 2", element.GetAttribute("caption"));
                // The session was opened without an account, yet userAccount stays manager: it
                // keeps the account that added the file.
                Assert.Equal("manager", element.GetAttribute("userAccount"));
                Assert.Equal("Скан", element.InnerText);
            }
        }

        [Fact]
        public void CommitAfterFailedCommitInsertsTheNewRow()
        {
            string folder = SampleApp.Copy();
            using (DataSession session = new DataApplication(SampleApp.Id).CreateSession("manager"))
            {
                DataObject customer = session["Sample/Customer"].AddNew();
                session.Commit();
                ObjectAttachments attachments = new ObjectAttachments(customer);
                ObjectAttachment attachment = new ObjectAttachment("b.txt", "Счёт", null);
                // The source path does not exist yet, so the first Commit throws an IOException.
                // After the file is written, the second Commit must insert the row, and a new
                // ObjectAttachments reads back exactly one attachment with its caption.
                attachment.SetDataFile(Path.Combine(folder, "b.txt"));
                attachments.Add(attachment);
                Assert.ThrowsAny<IOException>(() => attachments.Commit());
                File.WriteAllText(Path.Combine(folder, "b.txt"), "счёт");
                attachments.Commit();
                Assert.Equal("Счёт", new ObjectAttachments(customer).Single().Caption);
            }
        }
    }
}
