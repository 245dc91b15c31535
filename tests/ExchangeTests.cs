/*
 * Tests moving data between two applications that share OBNODEX_ROOT. DataExport writes a
 * password-protected zip, and DataImport loads it into a second copy under new ids. Hand-built
 * packages and plain Data.xml files check import edge cases. OutputMessage and InputMessage carry
 * messages and confirmations as files, and GeneratedDoc stores a document with its template,
 * images and history. CopySample makes the second application by rewriting id and uri in every XML
 * file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using ObnoDex.GeneratedDocsHistory;
using Sydaza.ObnoDex.Attachments;
using Sydaza.ObnoDex.Exchange;
using Sydaza.ObnoDex.Runtime;
using Xunit;

namespace ObnoDex.Tests
{
    // 006 (export/import packages, messages between applications) and 007 (generated documents' history).
    public class ExchangeTests
    {
        // A second copy of the sample beside the first one (same OBNODEX_ROOT), with its own id, exchange uri and database.
        private static DataApplication CopySample(string folder, string id)
        {
            // A sibling folder named by the id, so both applications resolve under the same root.
            string target = Path.Combine(Path.GetDirectoryName(folder), id);
            foreach (string file in Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories))
            {
                // The file's path relative to the source folder, rebuilt under the target.
                string copy = Path.Combine(target, file.Substring(folder.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                // Only *.xml files are copied; the id and uri elements are replaced as text.
                File.WriteAllText(copy, File.ReadAllText(file).Replace("<id>sample</id>", "<id>" + id + "</id>").Replace("<uri>sample</uri>", "<uri>" + id + "</uri>"));
            }
            return new DataApplication(id);
        }

        [Fact]
        public void PackageMovesObjectsWithChildrenLinksAttachmentsAndBinaries()
        {
            string folder = SampleApp.Copy();
            DataApplication source = new DataApplication(SampleApp.Id);
            DataApplication target = CopySample(folder, "copy");
            // The same temporary file first holds the attachment's text and is then overwritten by
            // the package.
            string package = Path.GetTempFileName();
            DataId orderId;
            using (DataSession session = source.CreateSession("manager"))
            {
                DataObject order = session["Sample/Order"].AddNew();
                order.SetString("Number", "7");
                DataObject customer = session["Sample/Customer"].AddNew();
                customer.SetString("Name", "Альфа");
                order.SetLink("Customer", customer);
                // One customer serves both links; after import the two links give the same object
                // and RecipientKind 1.
                order.SetLink("Recipient", customer);
                order.GetChilds("Sample/OrderLine").AddNew().SetString("Product", "Чай");
                OutputMessage message = new OutputMessage(session) { Receiver = "copy", ContentBytes = new byte[] { 0, 1, 255 } };
                session.Commit();
                orderId = order.Id;
                ObjectAttachments attachments = new ObjectAttachments(order);
                ObjectAttachment attachment = new ObjectAttachment("scan.txt", "Скан", "Договор");
                File.WriteAllText(package, "скан");
                attachment.SetDataFile(package);
                attachments.Add(attachment);
                attachments.Commit();

                // Exports the order and every output message; the order's children, linked
                // customer and attachment come along, as the import checks show.
                DataExport export = new DataExport(session) { PreloadStorages = true };
                export.AddObject(order);
                export.AddObjects(session[OutputMessage.ClassName].Query(""));
                // Saved with the password "secret"; every zip entry must use 256-bit AES.
                export.SaveToZipFile(package, "secret");
                using (ZipFile zip = new ZipFile(package))
                    Assert.All(zip.Cast<ZipEntry>(), entry => Assert.Equal(256, entry.AESKeySize));
                export.CopyAttachments(folder);
                Assert.True(File.Exists(Path.Combine(folder, "Sample_Order", orderId.ToString(), "scan.txt")));
            }

            using (DataSession session = target.CreateSession("manager"))
            {
                // A wrong password makes the import throw.
                Assert.ThrowsAny<Exception>(() => new DataImport(session).LoadFromZipFile(package, "wrong"));
                // Roots come back in the order they were added: the order first, the message
                // second.
                DataObject[] roots = new DataImport(session).LoadFromZipFile(package, "secret");
                DataObject order = roots[0];
                // The imported order gets a new id in the target.
                Assert.NotEqual(orderId, order.Id);
                Assert.Equal("7", order.GetString("Number"));
                Assert.Equal("Альфа", order.GetLink("Customer").GetString("Name"));
                Assert.Same(order.GetLink("Customer"), order.GetLink("Recipient"));
                Assert.Equal(1, order.GetInteger("RecipientKind"));
                Assert.Equal("Чай", order.GetChilds("Sample/OrderLine")[0].GetString("Product"));
                // The binary content survives byte for byte, including 0 and 255.
                Assert.Equal(new byte[] { 0, 1, 255 }, (byte[])roots[1]["Content"].UntypedValue);
                FileAttachment attachment = order.Attachments.Single();
                Assert.Equal("Скан", attachment.Caption);
                // The attachment file sits in the target's class folder under the new id.
                Assert.Equal("скан", File.ReadAllText(Path.Combine(target.Settings.Attachments.GetClassFolder(order.Class), order.Id.ToString(), "scan.txt")));
            }
        }

        // A package of Settings.xml and Data.xml only (no Attachments.xml), as bytes.
        private static byte[] PackageWithoutAttachments(string data)
        {
            // ToArray still works after the zip stream has closed the MemoryStream, which the
            // disposal at the end of the using block does.
            MemoryStream stream = new MemoryStream();
            using (ZipOutputStream zip = new ZipOutputStream(stream))
            {
                zip.PutNextEntry(new ZipEntry("Settings.xml"));
                // Settings names one root object with the same id as the Data.xml customer.
                byte[] bytes = Encoding.UTF8.GetBytes("<Settings><IdGroups/><RootObjects><RootObject Class='Sample/Customer' Id='00010000000B'/></RootObjects></Settings>");
                zip.Write(bytes, 0, bytes.Length);
                zip.PutNextEntry(new ZipEntry("Data.xml"));
                bytes = Encoding.UTF8.GetBytes("<Data>" + data + "</Data>");
                zip.Write(bytes, 0, bytes.Length);
            }
            return stream.ToArray();
        }

        [Fact]
        public void PackageWithoutAttachmentsIsImportedAndAFailedImportIsNotCommitted()
        {
            SampleApp.Copy();
            DataApplication application = new DataApplication(SampleApp.Id);
            using (DataSession session = application.CreateSession("manager"))
            {
                // The second element is of an unknown class, so the whole import throws.
                byte[] failing = PackageWithoutAttachments("<Sample_Customer Id='00010000000B'><Name>Бета</Name></Sample_Customer><Sample_Unknown Id='00010000000C'/>");
                Assert.ThrowsAny<Exception>(() => DataImport.LoadFromBytes(session, failing, null));
            }
            using (DataSession session = application.CreateSession("manager"))
            {
                // The customer from the failed package is absent, so nothing of it was committed.
                Assert.Empty(session["Sample/Customer"].Query(""));
                DataObject customer = DataImport.LoadFromBytes(session, PackageWithoutAttachments("<Sample_Customer Id='00010000000B'><Name>Бета</Name></Sample_Customer>"), null).Single();
                Assert.Equal("Бета", customer.GetString("Name"));
            }
        }

        [Fact]
        public void ImportTakesTheLinkClassFromMetadataWhenRefClassIsAbsent()
        {
            SampleApp.Copy();
            string file = Path.GetTempFileName();
            // The Customer link is given only as an id with no class attribute and comes before
            // the customer it names; import takes the class from the metadata.
            File.WriteAllText(file, "<Data><IdGroups/><Sample_Order Id='00010000000A'><Customer>00010000000B</Customer></Sample_Order>" +
                "<Sample_Customer Id='00010000000B'><Name>Бета</Name></Sample_Customer></Data>");
            using (DataSession session = new DataApplication(SampleApp.Id).CreateSession("manager"))
            {
                DataImport import = new DataImport(session);
                import.ImportFile(file);
                Assert.Empty(import.Errors);
                Assert.Equal("Бета", session["Sample/Order"][new DataId("00010000000A")].GetLink("Customer").GetString("Name"));
            }
        }

        [Fact]
        public void ImportChecksStringLengthsAsTheColumnsHoldThem()
        {
            string meta = Path.Combine(SampleApp.Copy(), "Meta", "meta-app.xml");
            // Removing Phone's data-length lets a 40-character phone through, while Name keeps its
            // limit of 100.
            File.WriteAllText(meta, File.ReadAllText(meta).Replace("<property name=\"Phone\" caption=\"Телефон\" data-type=\"string\" data-length=\"32\"/>",
                "<property name=\"Phone\" caption=\"Телефон\" data-type=\"string\"/>"));
            string file = Path.GetTempFileName();
            string name = new string('А', 101), phone = new string('1', 40);
            File.WriteAllText(file, "<Data><IdGroups/><Sample_Customer Id='00010000000B'><Name>" + name + "</Name><Phone>" + phone + "</Phone></Sample_Customer></Data>");
            using (DataSession session = new DataApplication(SampleApp.Id).CreateSession("manager"))
            {
                DataImport import = new DataImport(session);
                import.ImportFile(file);
                // The over-long name gives one error entry, not an exception, and the rest of the
                // object is still imported.
                Assert.Equal("Ошибка импорта свойства \"Name\" объекта \"Sample/Customer\": Количество символов 101 значения \"" + name
                    + "\" свойства \"Sample/Customer.Name\" превышает максимальную длинну 100.", import.Errors.Single());
                Assert.Equal(phone, session["Sample/Customer"][new DataId("00010000000B")].GetString("Phone"));
            }
        }

        [Fact]
        public void MessageIsDeliveredHandledAndConfirmed()
        {
            string folder = SampleApp.Copy();
            DataApplication sender = new DataApplication(SampleApp.Id);
            DataApplication receiver = CopySample(folder, "copy");
            string package = Path.GetTempFileName();
            using (DataSession session = sender.CreateSession("manager"))
            {
                // Not kept in a variable; the session holds the message until Commit.
                new OutputMessage(session) { Caption = "Заказ", Receiver = "copy", Theme = "orders", ContentBytes = new byte[] { 42 } };
                session.Commit();
                Assert.Equal(new[] { "copy" }, OutputMessage.GetUnsentReceivers(session));
                OutputMessage.SaveUnsentToFile(session, package);
            }
            // The same file is delivered twice, yet only one unhandled message results.
            for (int delivery = 0; delivery < 2; delivery++)
                using (DataSession session = receiver.CreateSession("manager"))
                {
                    InputMessage.LoadIncomingFromFile(session, package);
                    session.Commit();
                }
            string confirmations = Path.GetTempFileName();
            using (DataSession session = receiver.CreateSession("manager"))
            {
                InputMessage message = InputMessage.GetUnhandledMessages(session, "orders").Single();
                Assert.Equal("sample", message.Sender);
                Assert.Equal(new byte[] { 42 }, message.ContentBytes);
                // Marking it handled queues a confirmation back to the sender, which then appears
                // as an unsent receiver.
                message.MarkHandled();
                Assert.Equal(new[] { "sample" }, OutputMessage.GetUnsentReceivers(session));
                // Saves only what is unsent to "sample"; after the commit nothing is left unsent.
                OutputMessage.SaveUnsentToFile(session, confirmations, "sample");
                session.Commit();
                Assert.Empty(InputMessage.GetUnhandledMessages(session, "orders"));
                Assert.Empty(OutputMessage.GetUnsentReceivers(session));
            }
            using (DataSession session = sender.CreateSession("manager"))
            {
                // Loading the confirmations marks the original message as Sent.
                InputMessage.LoadIncomingFromFile(session, confirmations);
                session.Commit();
                Assert.Empty(OutputMessage.GetUnsentReceivers(session));
                Assert.True(session[OutputMessage.ClassName].Query("")[0].GetBoolean("Sent"));
            }
        }

        [Fact]
        public void GeneratedDocumentIsSavedWithTemplateImagesAndHistory()
        {
            SampleApp.Copy();
            GeneratedDoc doc = new GeneratedDoc(SampleApp.Id, "OrderCard", "manager");
            const string collectXml = "<Order><Number>7</Number><Photo>photo.png</Photo></Order>";
            System.Collections.Generic.List<string> files;
            // Save returns the document id and lists the CollectXml elements that name files,
            // which AddFileToDoc then fills.
            string first = doc.Save(collectXml, "Sample/Order", "00010000000A", out files);
            Assert.Equal(new[] { "<Photo>photo.png</Photo>" }, files);
            // The file is given by element name, file name and base64 content.
            doc.AddFileToDoc(first, "Photo", "photo.png", "iVBORw0K");
            string second = new GeneratedDoc(SampleApp.Id, "OrderCard", "clerk").Save(collectXml, "Sample/Order", "00010000000A", out files);

            var history = doc.GetHistory("Sample/Order", "00010000000A");
            // History is newest first; the user is shown as the full name followed by the login.
            Assert.Equal(new[] { second, first }, history.Select(v => v.Id));
            Assert.Equal("Иванов И. И. (manager)", history[1].User);
            using (DataSession session = new DataApplication(SampleApp.Id).CreateSession())
            {
                // The template is stored once, though two documents use it.
                Assert.Single(session["System/GeneratedDocumentTemplate"].Query(""));
                DataObject saved = session["System/GeneratedDocument"][new DataId(first)];
                DataObject image = saved.GetChilds("System/GeneratedDocumentImage")[0];
                Assert.Equal(".png", image.GetString("ImageType"));
                // The Photo element is rewritten to reference the image object as class name with
                // "_" and id, and the image type is kept as the file extension.
                Assert.Contains("<Photo>System_GeneratedDocumentImage:" + image.Id + "</Photo>", saved.GetString("CollectXml"));
            }
        }
    }
}
