/*
 * Checks DataSession behaviour on the sample application. Within a session each id maps to one
 * DataObject instance. Commit writes and Rollback restores, links and child lists stay consistent,
 * and ids and registration numbers are generated and converted. Views render, and object
 * references survive SOAP serialization through surrogates. Each session comes from a new
 * DataApplication for the manager user, and CreateOrder commits an order that later sessions
 * reload by id.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Soap;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Sydaza.ObnoDex.Runtime;
using Xunit;

namespace ObnoDex.Tests
{
    // The rules the jobs rest on: one instance per id, commit/rollback, links and children, ids, views, surrogates.
    public class DataSessionTests
    {
        private static DataSession NewSession()
        {
            return new DataApplication(SampleApp.Id).CreateSession("manager");
        }

        // An order with a customer and one line, committed; returns the order's id.
        private static DataId CreateOrder(string number, string customerName)
        {
            using (DataSession session = NewSession())
            {
                DataObject order = session["Sample/Order"].AddNew();
                order.SetString("Number", number);
                DataObject customer = session["Sample/Customer"].AddNew();
                customer.SetString("Name", customerName);
                order.SetLink("Customer", customer);
                // Adding through the order's child list fills the line's Order link right away,
                // before any commit.
                DataObject line = order.GetChilds("Sample/OrderLine").AddNew();
                Assert.Same(order, line.GetLink("Order"));
                line.SetString("Product", "Чай");
                session.Commit();
                // Only the id leaves the method; the objects belong to the session, which is
                // disposed on return.
                return order.Id;
            }
        }

        [Fact]
        public void CommitWritesChangesAndRollbackDropsThem()
        {
            SampleApp.Copy();
            DataId id = CreateOrder("1", "Альфа");
            Assert.Equal(12, id.ToString().Length);

            using (DataSession session = NewSession())
            {
                // Indexing by id, querying by Number and resolving the object's ref all return the
                // very same instance.
                DataObject order = session["Sample/Order"][id];
                Assert.Same(order, session["Sample/Order"].Query("", "[Number] = ?", "1")[0]);
                Assert.Same(order, session.GetObjectFromRef(DataObject.GetObjectRef(order)));
                Assert.Equal("Альфа", order.GetLink("Customer").GetString("Name"));
                // An order without a manager yields a null object of the link's class rather than
                // a null reference.
                DataObject manager = order.GetLink("Manager");
                Assert.True(manager.IsNull && manager.Class.Name == "Sample/Employee");

                order.SetString("Number", "2");
                order.GetChilds("Sample/OrderLine").First.Delete();
                session["Sample/Customer"].AddNew().SetString("Name", "Бета");
                // Rollback undoes the changed Number, the deleted line and the added customer
                // alike, so a later query finds no such customer.
                session.Rollback();
                Assert.Equal("1", order.GetString("Number"));
                Assert.Equal(1, order.GetChilds("Sample/OrderLine").Count);
                Assert.Empty(session["Sample/Customer"].Query("", "[Name] = ?", "Бета"));

                order.SetString("Number", "2");
                DataObject line = order.GetChilds("Sample/OrderLine").First;
                line.Delete();
                session.Commit();
                Assert.Equal(0, order.GetChilds("Sample/OrderLine").Count);

                // A failing statement rolls the whole commit back.
                order.SetString("Number", "3");
                // A row with this id is written straight to the table and the same id is then
                // registered through AddExisting, after which the commit is expected to throw. The
                // other session below still reads Number as 2, so the pending change to 3 was not
                // kept.
                session.Db.Execute("INSERT INTO [Sample_Customer] ([ID]) VALUES ('00000000ZZZZ')");
                session["Sample/Customer"].AddExisting(new DataId("00000000ZZZZ"));
                Assert.ThrowsAny<Exception>(() => session.Commit());

                // A separate session shows what was stored: the second commit's values, no lines,
                // and an error object for the deleted line's id, which Assigned rejects.
                using (DataSession other = NewSession())
                {
                    DataObject stored = other["Sample/Order"][id];
                    Assert.Equal("2", stored.GetString("Number"));
                    Assert.Equal(0, stored.GetChilds("Sample/OrderLine").Count);
                    Assert.True(other["Sample/OrderLine"][line.Id].IsError);
                    Assert.False(DataObject.Assigned(other["Sample/OrderLine"][line.Id]));
                }
            }
        }

        [Fact]
        public void SelectorLinksPagesAndViews()
        {
            SampleApp.Copy();
            DataId id = CreateOrder("5", "Гамма");
            using (DataSession session = NewSession())
            {
                DataObject order = session["Sample/Order"][id];
                DataObject employee = session["Sample/Employee"].AddNew();
                employee.SetString("Name", "Иванов");
                ((LinkProperty)order["Recipient"]).Value = employee;
                Assert.Equal(2, order.GetInteger("RecipientKind"));
                session.Commit();

                // A query condition can follow a link, as in Customer.Name, and combine it with
                // plain columns; the argument fills the single placeholder.
                Assert.Same(order, session["Sample/Order"].Query(null, "Customer.Name = ? AND [Number] = '5'", "Гамма").Cast<DataObject>().Single());
                // A null view name renders the default view, the null object renders an empty
                // string, and an unknown view name throws ObnoDexException.
                Assert.Equal("Заказ 5", order.GetView(null));
                Assert.Equal("Заказ 5 клиента Гамма", order.GetView("full"));
                Assert.Equal("", session["Sample/Order"].NullObject.GetView("full"));
                Assert.Throws<ObnoDexException>(() => order.GetView("nope"));

                session["Sample/Customer"].AddNew().SetString("Name", "Дельта");
                session["Sample/Customer"].AddNew().SetString("Name", "Эпсилон");
                session.Commit();
                int count;
                // With an out count, the query returns the three stored customers sorted by name
                // here and reports 3 as the total.
                Assert.Equal(new[] { "Гамма", "Дельта", "Эпсилон" },
                    session["Sample/Customer"].Query(2, out count, null, null).Select(c => c.GetString("Name")).ToArray());
                Assert.Equal(3, count);
            }
            using (DataSession session = NewSession())
                Assert.Equal("Иванов", session["Sample/Order"][id].GetLink("Recipient").GetString("Name"));
        }

        [Fact]
        public void IdConverterMapsGroupsOfAnotherDatabase()
        {
            SampleApp.Copy();
            // The source session stays open across the second SampleApp.Copy and is disposed only
            // at the end, after its id groups were saved to XML.
            DataSession source = NewSession();
            DataId sourceId = source.GenerateId();
            XmlElement groups = new XmlDocument().CreateElement("IdGroups");
            source.GetIdGroups().Save(groups);

            SampleApp.Copy();
            using (DataSession target = NewSession())
            {
                IdGroupList loaded = new IdGroupList();
                loaded.Load(groups);
                // Conversion replaces the first four characters of the source id with 0002 and
                // keeps the other eight. Converting again gives the same id, and the target then
                // has two id groups.
                DataId converted = target.GetIdConverter(loaded).ConvertId(sourceId);
                Assert.Equal("0002" + sourceId.ToString().Substring(4), converted.ToString());
                Assert.Equal(converted, target.GetIdConverter(loaded).ConvertId(sourceId));
                Assert.Equal(2, target.GetIdGroups().Count);
                Assert.NotEqual(target.GenerateIds(2)[1], target.GenerateId());
                Assert.Equal("2", target.GenerateRegNo() == "1" ? target.GenerateRegNo() : null);
            }
            source.Dispose();
        }

        [Fact]
        public void RegNoOfTwoSessionsAtOnceDiffer()
        {
            SampleApp.Copy();
            using (DataSession first = NewSession())
            using (DataSession second = NewSession())
            using (DataSession writer = NewSession())
            {
                Assert.Equal("1", first.GenerateRegNo());
                Assert.NotNull(second.Db);
                // Both GenerateRegNo calls start while the writer's transaction is open and are
                // read only after it commits. They must receive 2 and 3, in either order.
                writer.Db.BeginTransaction();
                Task<string>[] numbers = { Task.Run(() => first.GenerateRegNo()), Task.Run(() => second.GenerateRegNo()) };
                Thread.Sleep(500);
                writer.Db.CommitTransaction();
                Assert.Equal(new[] { "2", "3" }, numbers.Select(t => t.Result).OrderBy(n => n));
            }
        }

        // A child class aggregated twice into the same parent class, told apart by a selector.
        [Fact]
        public void ChildListsOfSelectorCasesKeepApart()
        {
            string folder = SampleApp.Copy();
            // notes.xml aggregates Sample/OrderNote into Sample/Order twice, with Kind as the
            // selector and values 1 and 2. This gives the order two child references to the same
            // class.
            File.WriteAllText(Path.Combine(folder, "Meta", "notes.xml"),
                "<meta><class name='Sample/OrderNote'><property name='Kind' data-type='integer'/><property name='Text' data-type='string' data-length='50'/>"
                + "<property name='Order' purpose='aggregation' selector='Kind'><case ref-class='Sample/Order' selector-value='1'/><case ref-class='Sample/Order' selector-value='2'/></property></class></meta>");
            XmlDocument meta = new XmlDocument();
            meta.Load(Path.Combine(folder, "Meta", "meta-app.xml"));
            meta.DocumentElement.AppendChild(meta.CreateElement("meta-data")).Attributes.Append(meta.CreateAttribute("src")).Value = "notes.xml";
            meta.Save(Path.Combine(folder, "Meta", "meta-app.xml"));
            DataId id = CreateOrder("7", "Эта");
            using (DataSession session = NewSession())
            {
                DataObject order = session["Sample/Order"][id];
                // Ordering by selector value makes refs[0] and refs[1] name the same case in both
                // sessions.
                MetadataChildRef[] refs = order.Class.Childs.Where(c => c.ChildClass.Name == "Sample/OrderNote").OrderBy(c => c.AggregationRef.SelectorValue).ToArray();
                order.GetChilds(refs[0]).AddNew().SetString("Text", "первая");
                order.GetChilds(refs[1]).AddNew().SetString("Text", "вторая");
                session.Commit();
            }
            using (DataSession session = NewSession())
            {
                DataObject order = session["Sample/Order"][id];
                MetadataChildRef[] refs = order.Class.Childs.Where(c => c.ChildClass.Name == "Sample/OrderNote").OrderBy(c => c.AggregationRef.SelectorValue).ToArray();
                Assert.Equal("вторая", order.GetChilds(refs[1]).Cast<DataObject>().Single().GetString("Text"));
                Assert.Equal("первая", order.GetChilds(refs[0]).Cast<DataObject>().Single().GetString("Text"));
                DataObjectChildList completed = order.GetChilds(refs[1]);
                // Even after SetCompleted(true), this list yields only the note of its own case.
                completed.SetCompleted(true);
                Assert.Equal(new[] { "вторая" }, completed.Cast<DataObject>().Select(n => n.GetString("Text")));
            }
        }

        /// <summary>
        /// Serializable holder with a DataObject field, used to show the surrogate replacing the
        /// object in the SOAP stream.
        /// </summary>
        [Serializable]
        public class Step
        {
            public string Comment;
            public DataObject Order;
        }

        [Fact]
        public void SurrogatesWriteAndReadDataObjectRef()
        {
            SampleApp.Copy();
            DataId id = CreateOrder("9", "Зета");
            using (DataSession session = NewSession())
            {
                MemoryStream stream = new MemoryStream();
                // The serialization surrogate writes the order as a DataObjectRef element holding
                // the class name and id.
                new SoapFormatter(new DataObject.SerializationSurrogate(), new StreamingContext())
                    .Serialize(stream, new Step { Comment = "x", Order = session["Sample/Order"][id] });
                XmlDocument soap = new XmlDocument();
                soap.LoadXml(System.Text.Encoding.UTF8.GetString(stream.ToArray()));
                XmlNode reference = soap.SelectSingleNode("//*[local-name()='DataObjectRef']");
                Assert.Equal("Sample/Order", reference.SelectSingleNode("Class").InnerText);
                Assert.Equal(id.ToString(), reference.SelectSingleNode("Id").InnerText);

                stream.Position = 0;
                // The deserialization surrogate is bound to a session and resolves the ref to that
                // session's own instance for the id.
                Step step = (Step)new SoapFormatter(new DataObject.DeserializationSurrogate(session), new StreamingContext()).Deserialize(stream);
                Assert.Same(session["Sample/Order"][id], step.Order);
            }
        }
    }
}
