/*
 * Exercises DataApplication against a fresh copy of the sample application. Opening it creates the
 * SQLite tables that the metadata describes, and Reload extends them after the metadata changes.
 * The metadata model exposes classes, properties, associations, child references, views and lookup
 * values, and the settings expose users, contexts, attachments and the database password. Each
 * test edits the copied XML files where it needs a different setup, and the Columns helper reads
 * the resulting schema straight from the database file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using Sydaza.InDbs;
using Sydaza.ObnoDex.Runtime;
using Xunit;

namespace ObnoDex.Tests
{
    // Opening the sample application: settings, metadata walk and the database built from the metadata.
    public class DataApplicationTests
    {
        private static HashSet<string> Columns(string folder, string table)
        {
            HashSet<string> result = new HashSet<string>();
            using (InDbDatabase db = new InDbDatabase("Data Source=" + Path.Combine(folder, "sample.db")))
            using (InDbCommand command = db.CreateCommand("PRAGMA table_info([" + table + "])"))
            using (IDataReader reader = command.ExecuteReader())
                while (reader.Read())
                    result.Add(reader.GetString(1));
            return result;
        }

        [Fact]
        public void OpenCreatesTablesAndReloadAddsColumns()
        {
            string folder = SampleApp.Copy();
            // Constructing the DataApplication alone creates the class tables and the service
            // tables checked below, such as _UpdateLog and _ObnoDexCustomNoObject.
            DataApplication app = new DataApplication(SampleApp.Id);
            Assert.Equal(new[] { "ID", "Number", "Date", "Amount", "Closed", "Notes", "Customer", "Manager", "RecipientKind", "Recipient" },
                Columns(folder, "Sample_Order"));
            Assert.Contains("Order", Columns(folder, "Sample_OrderLine"));
            Assert.Contains("UpdateXML", Columns(folder, "_UpdateLog"));
            Assert.Contains("LastObjectNumber", Columns(folder, "_ObnoDexCustomNoObject"));
            // The sample's sql-select-template runs on the created tables (its {param} becomes "?").
            string sql = app.Metadata.Classes.Need("Sample/Order").SourceNode.SelectSingleNode("sql-select-template").InnerText;
            // The query takes one string argument. With no orders stored yet, it must compile
            // against the fresh tables and return no row.
            using (InDbDatabase db = new InDbDatabase("Data Source=" + Path.Combine(folder, "sample.db")))
            using (InDbCommand command = db.CreateCommand(sql.Replace("{CustomerName}", "?"), DataType.String))
            using (IDataReader reader = command.ExecuteReader("Ромашка"))
                Assert.False(reader.Read());

            // Appends a Discount property with the data field DiscountPct to Sample/Order in the
            // copied metadata file, to show how a metadata change reaches the database.
            string metaFile = Path.Combine(folder, "Meta", "meta-app.xml");
            XmlDocument meta = new XmlDocument();
            meta.Load(metaFile);
            XmlElement property = meta.CreateElement("property");
            property.SetAttribute("name", "Discount");
            property.SetAttribute("data-field", "DiscountPct");
            property.SetAttribute("data-type", "double");
            meta.SelectSingleNode("meta/class[@name='Sample/Order']").AppendChild(property);
            meta.Save(metaFile);

            // Cached per application until Reload().
            Assert.Null(new DataApplication(SampleApp.Id).Metadata.Classes.Need("Sample/Order").Properties.Find("Discount"));
            // Reload rereads the metadata and adds the DiscountPct column to Sample_Order. After
            // that, a new DataApplication for the same id sees the property, with its "double"
            // data type read as MetaDouble.
            app.Reload();
            Assert.Contains("DiscountPct", Columns(folder, "Sample_Order"));
            Assert.Equal(DataType.MetaDouble, new DataApplication(SampleApp.Id).Metadata.Classes.Need("Sample/Order").Properties.Need("Discount").DataType);
        }

        [Fact]
        public void MetadataWalk()
        {
            // Writes a second metadata file, linked from meta-app.xml through a meta-data element,
            // and a _developer.xml in the root folder that declares a named sql-select-template
            // for Sample/Order.
            string folder = SampleApp.Copy();
            File.WriteAllText(Path.Combine(folder, "Meta", "extra.xml"),
                "<meta><class name='Sample/Note'><property name='Order' purpose='association' ref-class='Sample/Order'/></class></meta>");
            File.WriteAllText(Path.Combine(folder, "_developer.xml"),
                "<meta><class name='Sample/Order'><sql-select-template name='ByCustomerName'>SELECT 1</sql-select-template></class></meta>");
            XmlDocument meta = new XmlDocument();
            meta.Load(Path.Combine(folder, "Meta", "meta-app.xml"));
            meta.DocumentElement.AppendChild(meta.CreateElement("meta-data")).Attributes.Append(meta.CreateAttribute("src")).Value = "extra.xml";
            meta.Save(Path.Combine(folder, "Meta", "meta-app.xml"));

            // The merged metadata must contain Sample/Note from extra.xml and the named template
            // from _developer.xml, and Sample/Order must still end up with exactly one
            // sql-select-template.
            ApplicationMetadata metadata = new DataApplication(SampleApp.Id).Metadata;
            MetadataClass order = metadata.Classes.Need("Sample/Order");
            // FindByIdentName finds the class by the same name its table has.
            MetadataClass line = metadata.Classes.FindByIdentName("Sample_OrderLine");
            MetadataClass customer = metadata.Classes.Need("Sample/Customer");
            MetadataClass employee = metadata.Classes.Need("Sample/Employee");
            Assert.Null(metadata.Classes.Find("Sample/None"));
            // For an unknown class, Find returns null while Need throws ArgumentException. The
            // property and child lists are used with the same Find/Need pair.
            Assert.Throws<ArgumentException>(() => metadata.Classes.Need("Sample/None"));
            Assert.Equal("sqlite", metadata.SourceNode.SelectSingleNode("driver").InnerText);
            Assert.Equal("SELECT 1", order.SourceNode.SelectSingleNode("sql-select-template[@name='ByCustomerName']").InnerText);
            Assert.Single(order.SourceNode.SelectNodes("sql-select-template"));

            // The first property of Sample/Order is its id: it is not a user field, it is the same
            // object as IDProperty, and it is stored in the ID column.
            MetadataProperty id = order.Properties[0];
            Assert.True(id.IsId && !id.IsUserField);
            Assert.Same(id, order.IDProperty);
            Assert.Equal("ID", order.IDProperty.DataField);

            MetadataProperty link = order.Properties.Need("Customer");
            Assert.True(link.IsAssociation && link.IsLink && link.Purpose == MetadataPropertyPurpose.Ref);
            Assert.Null(link.Association.Selector);
            Assert.Same(customer, link.Association.Refs.Need(customer).RefClass);
            Assert.Equal("default", order.Properties.Need("Manager").Association.Refs[0].AssociationObjectView);

            // Recipient is a selector association in which RecipientKind picks the referenced
            // class. FindBySelectorValue accepts the value as an integer or as a string, and
            // returns null for a value that no case names, such as 3.
            MetadataAssociation recipient = order.Properties.Need("Recipient").Association;
            Assert.Same(order.Properties.Need("RecipientKind"), recipient.Selector);
            Assert.True(recipient.Selector.IsSelector && !recipient.Selector.IsUserField);
            Assert.Same(employee, recipient.Refs.FindBySelectorValue(2).RefClass);
            Assert.Same(customer, recipient.Refs.FindBySelectorValue("1").RefClass);
            Assert.Null(recipient.Refs.FindBySelectorValue(3));
            Assert.Equal(3, order.Associations.Count);

            // A child reference can be found by class name or by MetadataClass. Its AggregationRef
            // leads to the child's Order property, whose association is also the child's first
            // owner.
            MetadataChildRef child = order.Childs.Need("Sample/OrderLine");
            Assert.Same(line, child.ChildClass);
            Assert.Same(child, order.Childs.Find(line));
            Assert.True(child.AggregationRef.AggregationBuiltIn);
            Assert.Equal((MetadataPropertyPurpose)3, child.AggregationRef.Association.Property.Purpose);
            Assert.Same(line.Properties.Need("Order").Association, line.Owners[0]);
            Assert.Same(order, line.Owners[0].Refs[0].RefClass);
            Assert.Equal(0, order.Owners.Count);
            Assert.True(order.IsRoot);

            // ExternalRefs lists associations in other classes that point at this class.
            // Sample/Note appears among the order's external refs only because extra.xml was
            // merged in.
            Assert.Equal(new[] { "Sample/Order.Recipient", "Sample/Order.Manager" },
                employee.ExternalRefs.Select(r => r.Association.Class.Name + "." + r.Association.Property.Name).OrderByDescending(s => s));
            Assert.Equal(new[] { "Sample/Note", "Sample/OrderLine" },
                order.ExternalRefs.Select(r => r.Association.Class.Name).OrderBy(s => s));

            // Lookup values are found by their value given as a string. A property without lookups
            // gives an empty list, not null.
            MetadataLookupValueList kinds = customer.Properties.Need("Kind").LookupValues;
            Assert.Equal(2, kinds.Count);
            Assert.Equal("Организация", kinds.Find("2").Caption);
            Assert.Equal(0, customer.Properties.Need("Name").LookupValues.Count);
            Assert.Equal(DataType.MetaInteger, customer.Properties.Need("Kind").DataType);
            // Only the high byte of the Date property's data type is compared.
            Assert.Equal(0x0500, (int)order.Properties.Need("Date").DataType & 0xFF00);
            Assert.Equal(DataType.Boolean, order.Properties.Need("Closed").DataType);

            // The full view's virtual properties are checked in the order the view yields them:
            // one through the Customer association, one through the OrderLine child reference, and
            // one whose member is an object view.
            MetadataObjectView full = order.ObjectViews.Find("full");
            MetadataVirtualProperty[] virtuals = full.VirtualProperties.ToArray();
            Assert.Same(order.Properties.Need("Customer").Association, virtuals[0].SourceMember);
            Assert.Equal("Name", virtuals[0].RefMemberName);
            Assert.Equal(MetadataClassMember.None, virtuals[0].RefMemberType);
            Assert.Same(child, virtuals[1].SourceMember);
            Assert.Equal("Product", virtuals[1].RefMemberName);
            Assert.Equal(MetadataClassMember.ObjectView, virtuals[2].RefMemberType);
            // LineProducts is missing from Properties but present in AllProperties, and its source
            // node names the aggregated class.
            Assert.Null(order.Properties.Find("LineProducts"));
            Assert.Equal("Sample/OrderLine", order.AllProperties.Need("LineProducts").SourceNode.Attributes["virtual-aggregation"].Value);
            Assert.Equal("Заказ <%=Number%>", order.ObjectViews.Find("default").Script);
        }

        [Fact]
        public void SettingsUsersContextsAndPassword()
        {
            string folder = SampleApp.Copy();
            DataApplication app = new DataApplication(SampleApp.Id);
            ApplicationSettings settings = app.Settings;
            Assert.Equal(folder, settings.RootFolder);
            Assert.Equal("sample", settings.Url);
            Assert.Equal("sample", settings.Config.SourceNode.SelectSingleNode("exchange/uri").InnerText);
            Assert.NotNull(settings.SourceNode.SelectSingleNode("config/event-handlers"));
            // Users are looked up by account, and an unknown account gives null. A user's
            // ContextName selects a context element of the settings.
            ApplicationUser clerk = settings.Users.FindByAccount("CLERK");
            Assert.Equal("Clerks", clerk.ContextName);
            Assert.Null(settings.Users.FindByAccount("nobody"));
            Assert.NotNull(settings.SourceNode.SelectSingleNode("context[@name='" + clerk.ContextName + "']/Clerk"));
            Assert.Equal(Path.Combine(folder, "Web", "Attachments", "Sample_OrderLine"),
                settings.Attachments.GetClassFolder(app.Metadata.Classes.Need("Sample/OrderLine")));

            Assert.False(app.IsDbLoginPasswordEncrypted);
            app.EncryptDbLoginPassword(); // no password: nothing to encrypt
            Assert.False(app.IsDbLoginPasswordEncrypted);
            // Puts a plain password into the copied _db_info.xml. EncryptDbLoginPassword then
            // rewrites the file without the plain text, and only after Reload does the application
            // report the password as encrypted.
            string dbInfo = Path.Combine(folder, "Meta", "_db_info.xml");
            File.WriteAllText(dbInfo, File.ReadAllText(dbInfo).Replace("<password></password>", "<password>secret</password>"));
            app.EncryptDbLoginPassword();
            Assert.DoesNotContain("secret", File.ReadAllText(dbInfo));
            app.Reload();
            Assert.True(app.IsDbLoginPasswordEncrypted);

            Assert.Throws<Exception>(() => new DataApplication("missing"));
        }
    }
}
