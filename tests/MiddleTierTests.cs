/*
 * Drives the dispatcher's handler sets with XML requests sent as a given user, each test working
 * on the sample copy held in FFolder. Post parses the request, calls
 * RequestDispatcher.HandleRequest and returns the response root; Message requires an Error
 * response and gives its text. CreateContract saves a contract with two stages and maps the client
 * ids to saved ids. The tests cover updates with their log and save events, denies, get, select,
 * custom SQL, readable data, metadata, profiles, developer templates, registration numbers, user
 * info and id allocation.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using ObnoDex.MiddleTier;
using Sydaza.ObnoDex.Runtime;
using Xunit;

namespace ObnoDex.Tests
{
    // 009's handlers on the sample application through RequestDispatcher, as the site's endpoints call them.
    public class MiddleTierTests
    {
        /// <summary>
        /// The second stage is due before the first, which later tests rely on when checking order;
        /// dates are written day first, as the responses return them.
        /// </summary>
        private const string NewContract = "<update><object class='Sample/Contract' id='n1' state='created'><Number>Д-1</Number><Notes>секрет</Notes>"
            + "<Signed>01.02.2026 10:00:00</Signed><aggregation role='Sample/ContractStage'>"
            + "<object class='Sample/ContractStage' id='n2' state='created'><Title>Поставка</Title><Due>15.02.2026 00:00:00</Due></object>"
            + "<object class='Sample/ContractStage' id='n3' state='created'><Title>Монтаж</Title><Due>10.02.2026 00:00:00</Due></object>"
            + "</aggregation></object></update>";

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own copy of the sample.
        /// </summary>
        private readonly string FFolder = SampleApp.Copy();

        internal static XmlElement Post(string user, MethodHandlerInfo[] handlers, string request)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(request);
            XmlDocument response = new XmlDocument();
            // The remote address passed here is the one the update log records.
            response.LoadXml(RequestDispatcher.HandleRequest(SampleApp.Id, "", user, "127.0.0.2", doc, handlers));
            return response.DocumentElement;
        }

        private static string Message(XmlElement response)
        {
            // Fails the test if the response is not an Error.
            Assert.Equal("Error", response.Name);
            return response.SelectSingleNode("Message").InnerText;
        }

        // Saves the contract with two stages; returns the new ids of n1, n2, n3.
        private static string[] CreateContract()
        {
            // EnsureStarted is called before the update is posted.
            CentralServerStandIn.EnsureStarted();
            XmlElement idMap = Post("manager", RequestDispatcher.ObjectDataHandlers, NewContract);
            // Each client id is looked up by the old attribute of the id-map; the result keeps the
            // order contract, first stage, second stage.
            return new[] { "n1", "n2", "n3" }.Select(id => idMap.SelectSingleNode("id[@old='" + id + "']/@new").Value).ToArray();
        }

        private static string[] Texts(XmlElement parent, string xpath)
        {
            return parent.SelectNodes(xpath).Cast<XmlNode>().Select(n => n.InnerText).ToArray();
        }

        [Fact]
        public void UpdateSavesTheTreeWritesTheUpdateLogAndRaisesTheSaveEvent()
        {
            // EventsBinderManager reloads its handlers only for another metadata version (or after a load that failed).
            string meta = Path.Combine(FFolder, "Meta", "meta-app.xml");
            File.WriteAllText(meta, File.ReadAllText(meta).Replace("Version=\"1\"", "Version=\"" + Guid.NewGuid() + "\""));
            string[] ids = CreateContract();
            // Three distinct ids show that the stages got ids of their own.
            Assert.Equal(3, ids.Distinct().Count());
            // The modify request sends FirstStage; afterwards the stage that was due first has the
            // new title, so writing FirstStage changed that stage.
            Assert.Equal("id-map", Post("manager", RequestDispatcher.ObjectDataHandlers,
                "<update><object class='Sample/Contract' id='" + ids[0] + "' state='modified'><Number>Д-2</Number><FirstStage>Проект</FirstStage></object></update>").Name);

            using (DataSession session = new DataApplication(SampleApp.Id).CreateSession("manager"))
            {
                DataObject contract = session["Sample/Contract"][new DataId(ids[0])];
                Assert.Equal("Д-2", contract.GetString("Number"));
                Assert.Equal(new[] { "Поставка", "Проект" }, contract.GetChilds("Sample/ContractStage").Cast<DataObject>().Select(s => s.GetString("Title")).OrderBy(t => t));
                // The update log is read in MinorID order: the creation, then the modification
                // with the next MinorID.
                using (var command = session.Db.CreateCommand("SELECT [MajorID], [MinorID], [ObjectID], [Operation], [RemoteAddress], [ContextName] FROM [_UpdateLog] ORDER BY [MinorID]"))
                using (IDataReader reader = command.ExecuteReader())
                {
                    Assert.True(reader.Read());
                    // Each row records the object id, the operation, the caller's remote address
                    // and the user's context name.
                    Assert.Equal(new object[] { ids[0], "created", "127.0.0.2", "Managers" }, new[] { reader[2], reader[3], reader[4], reader[5] });
                    long minor = Convert.ToInt64(reader[1]);
                    Assert.True(reader.Read());
                    Assert.Equal("modified", reader[3]);
                    Assert.Equal(minor + 1, Convert.ToInt64(reader[1]));
                }
            }
            // The sample's save handler appends one line per save here, ending with the user, id,
            // operation and number.
            string[] saved = File.ReadAllLines(Path.Combine(FFolder, "Web", "saved-contracts.log"));
            Assert.EndsWith(" manager " + ids[0] + " created Д-1", saved[0]);
            Assert.EndsWith(" manager " + ids[0] + " modified Д-2", saved[1]);
        }

        [Fact]
        public void UpdateChecksRootClassAndDenies()
        {
            string id = CreateContract()[0];
            // Only a root class may stand at the top level of an update.
            Assert.Equal("Класс \"Sample/ContractStage\"' не является корневым.", Message(Post("manager", RequestDispatcher.ObjectDataHandlers,
                "<update><object class='Sample/ContractStage' id='x' state='created'/></update>")));
            // The clerk may not delete contracts.
            Assert.Equal("Нет прав на выполнение операции \"Delete\" над объектом класса \"Sample/Contract\".", Message(Post("clerk", RequestDispatcher.ObjectDataHandlers,
                "<update><object class='Sample/Contract' id='" + id + "' state='deleted'/></update>")));
            // The clerk may not modify Notes either; only the start of the message is checked.
            Assert.StartsWith("Нет прав на выполнение операции \"Modify\" над свойством \"Notes\"", Message(Post("clerk", RequestDispatcher.ObjectDataHandlers,
                "<update><object class='Sample/Contract' id='" + id + "' state='modified'><Notes>x</Notes></object></update>")));
            // A second contract pointing at the first through Previous makes the first
            // undeletable, even for the manager.
            Post("manager", RequestDispatcher.ObjectDataHandlers, "<update><object class='Sample/Contract' id='m' state='created'><Previous>" + id + "</Previous></object></update>");
            Assert.Equal("Объект \"Договор\" не может быть удален, так как он используется в других объектах.", Message(Post("manager", RequestDispatcher.ObjectDataHandlers,
                "<update><object class='Sample/Contract' id='" + id + "' state='deleted'/></update>")));
        }

        [Fact]
        public void GetReturnsTheObjectTreeWithoutDeniedProperties()
        {
            string[] ids = CreateContract();
            XmlElement manager = Post("manager", RequestDispatcher.ObjectDataHandlers, "<get class='Sample/Contract' id='" + ids[0] + "'/>");
            Assert.Equal("object", manager.Name);
            Assert.Equal("01.02.2026 10:00:00", manager.SelectSingleNode("Signed").InnerText);
            Assert.Equal("секрет", manager.SelectSingleNode("Notes").InnerText);
            // Stages come back ordered by due date, so the later-created but earlier-due stage is
            // listed first, and FirstStage shows its title.
            Assert.Equal(new[] { ids[2], ids[1] }, Texts(manager, "aggregation[@role='Sample/ContractStage']/object/@id"));
            Assert.Equal("Монтаж", manager.SelectSingleNode("FirstStage").InnerText);
            // The object's view text is the element's last child node.
            Assert.Equal("Договор Д-1", manager.LastChild.Value);
            // For the clerk, Notes is left out entirely rather than emptied.
            Assert.Null(Post("clerk", RequestDispatcher.ObjectDataHandlers, "<get class='Sample/Contract' id='" + ids[0] + "'/>").SelectSingleNode("Notes"));
            string next = Post("manager", RequestDispatcher.ObjectDataHandlers,
                "<update><object class='Sample/Contract' id='m' state='created'><Previous>" + ids[0] + "</Previous></object></update>").SelectSingleNode("id/@new").Value;
            // A link property is given as the linked id followed directly by the linked object's
            // view text.
            Assert.Equal(ids[0] + "Договор Д-1", Post("clerk", RequestDispatcher.ObjectDataHandlers, "<get class='Sample/Contract' id='" + next + "'/>").SelectSingleNode("Previous").InnerText);
        }

        [Fact]
        public void RequestErrorsComeBackAsErrorAndGoToTheLog()
        {
            // A missing class attribute is reported as an Error.
            Assert.Equal("Запрос не содержит обязательный атрибут \"class\".", Message(Post("manager", RequestDispatcher.ObjectDataHandlers, "<get id='1'/>")));
            XmlElement error = Post("manager", RequestDispatcher.ObjectDataHandlers, "<delete/>");
            Assert.Equal("Ошибка обработки запроса: неизвестный тип запроса \"delete\".", Message(error));
            // DetailsHtml carries the request XML escaped as HTML text.
            Assert.Contains("&lt;delete /&gt;", error.SelectSingleNode("DetailsHtml").InnerText);
            // Each of the two failed requests leaves one file in the Failed log folder.
            Assert.Equal(2, Directory.GetFiles(Path.Combine(FFolder, "Log", "MiddleTier", "Failed")).Length);
        }

        [Fact]
        public void SelectAndObjectsListObjectsWithProperties()
        {
            string[] ids = CreateContract();
            XmlElement selected = Post("manager", RequestDispatcher.ObjectInfoHandlers,
                "<select class='Sample/ContractStage' properties='Title,Contract' order-by='Title'>Due &gt; ?<param type='datetime'>01.02.2026 00:00:00</param></select>");
            Assert.Equal(new[] { "Монтаж", "Поставка" }, Texts(selected, "object/Title"));
            // A link property in a select is given as the linked object's id.
            Assert.Equal(new[] { ids[0], ids[0] }, Texts(selected, "object/Contract"));
            // A class with no rows answers with a total-count of 0.
            Assert.Equal("0", Post("manager", RequestDispatcher.ObjectInfoHandlers, "<select class='Sample/OrderLine'/>").GetAttribute("total-count"));
            XmlElement objects = Post("manager", RequestDispatcher.ObjectInfoHandlers,
                "<objects class='Sample/ContractStage' properties='Due'><object id='" + ids[2] + "'/></objects>");
            // The object's view text is its first text node, and Due is added as a property
            // element.
            Assert.Equal("Монтаж", objects.SelectSingleNode("object/text()").Value);
            Assert.Equal("10.02.2026 00:00:00", objects.SelectSingleNode("object/Due").InnerText);
        }

        [Fact]
        public void SelectHidesTheValuesOfAClassTheUserMayNotGet()
        {
            string meta = Path.Combine(FFolder, "Meta", "middletier.xml");
            // A get deny for Clerk on the stage class is inserted into middletier.xml before the
            // Due property element.
            File.WriteAllText(meta, File.ReadAllText(meta).Replace("<property name=\"Due\"", "<deny class=\"Sample/ContractStage\" operation=\"get\" for=\"Clerk\"/><property name=\"Due\""));
            CreateContract();
            const string denied = "У Вас нет прав на просмотр данной информации.";
            XmlElement selected = Post("clerk", RequestDispatcher.ObjectInfoHandlers, "<select class='Sample/ContractStage' properties='Title'/>");
            // The clerk still gets one object per row, but the view text and every property are
            // replaced by the denial message.
            Assert.Equal(new[] { denied, denied }, Texts(selected, "object/text()"));
            Assert.Equal(new[] { denied, denied }, Texts(selected, "object/Title"));
            Assert.Equal(new[] { "Монтаж", "Поставка" }, Texts(Post("manager", RequestDispatcher.ObjectInfoHandlers, "<select class='Sample/ContractStage' properties='Title'/>"), "object/Title"));
        }

        [Fact]
        public void SelectConditionsFollowLinksToTheSameClassAndFirstChildren()
        {
            string first = CreateContract()[0];
            // A second contract points at the first through Previous and has a single stage of its
            // own.
            Post("manager", RequestDispatcher.ObjectDataHandlers, "<update><object class='Sample/Contract' id='m' state='created'><Number>Д-2</Number><Previous>" + first
                + "</Previous><aggregation role='Sample/ContractStage'><object class='Sample/ContractStage' id='s' state='created'><Title>Поставка</Title></object></aggregation></object></update>");
            // The virtual property FS takes Title from the stage aggregation and is named
            // FSProperty in the condition.
            Func<string, string, string[]> select = (condition, param) => Texts(Post("manager", RequestDispatcher.ObjectInfoHandlers, "<select class='Sample/Contract' properties='Number'>"
                + "<virtual-property name='FS' aggregation='Sample/ContractStage' ref-property='Title'/>" + condition + "<param>" + param + "</param></select>"), "object/Number");
            // Previous.Number follows the link to the same class.
            Assert.Equal(new[] { "Д-2" }, select("Previous.Number = ?", "Д-1"));
            // Only the first stage counts: the first contract matches the title of its earlier-due
            // stage and not the other, which instead selects the second contract.
            Assert.Equal(new[] { "Д-1" }, select("FSProperty = ?", "Монтаж"));
            Assert.Equal(new[] { "Д-2" }, select("FSProperty = ?", "Поставка"));
        }

        [Fact]
        public void CustomSqlSelectAnswersInXmlOrCsvAndOnlySelects()
        {
            CreateContract();
            const string sql = "SELECT [Title] FROM [Sample_ContractStage] ORDER BY [Due]";
            // start counts from 1, so only the rows from the second one on come back, while
            // total-count still counts both.
            XmlElement xml = Post("manager", RequestDispatcher.ObjectInfoHandlers, "<custom-sql-select start='2'>" + sql + "</custom-sql-select>");
            Assert.Equal("2", xml.GetAttribute("total-count"));
            Assert.Equal(new[] { "Поставка" }, Texts(xml, "row/Title"));
            XmlElement csv = Post("manager", RequestDispatcher.ObjectInfoHandlers,
                "<custom-sql-select return-as='csv'>SELECT [Title] FROM [Sample_ContractStage] WHERE [Title] = ?<param>Монтаж</param></custom-sql-select>");
            // CSV quotes the header and each value and separates rows with Environment.NewLine.
            Assert.Equal("\"Title\"" + Environment.NewLine + "\"Монтаж\"", csv.InnerText);
            // Anything but a SELECT is refused, including a SELECT followed by a second statement,
            // though a single trailing semicolon is accepted.
            Assert.Equal("Обработчик custom-sql-select допускает использование только запросов SELECT.",
                Message(Post("manager", RequestDispatcher.ObjectInfoHandlers, "<custom-sql-select>DELETE FROM [Sample_ContractStage]</custom-sql-select>")));
            Assert.Equal("Обработчик custom-sql-select допускает использование только запросов SELECT.", Message(Post("manager", RequestDispatcher.ObjectInfoHandlers,
                "<custom-sql-select>SELECT [Title] FROM [Sample_ContractStage]; DELETE FROM [Sample_ContractStage]</custom-sql-select>")));
            Assert.Equal("2", Post("manager", RequestDispatcher.ObjectInfoHandlers, "<custom-sql-select>" + sql + ";</custom-sql-select>").GetAttribute("total-count"));
        }

        [Fact]
        public void ReadableObjectDataWithAndWithoutTemplate()
        {
            string id = CreateContract()[0];
            string request = "<get-readable-object-data class='Sample/Contract' id='" + id + "'";
            XmlElement readable = Post("manager", RequestDispatcher.ObjectInfoHandlers, request + "/>");
            // Without a template each property becomes a property element with name and value
            // children.
            Assert.Equal("Д-1", readable.SelectSingleNode("object/property[name='Number']/value").InnerText);
            Assert.Equal(new[] { "Монтаж", "Поставка" }, Texts(readable, "object/aggregation/object/property[name='Title']/value"));
            string template = Path.Combine(FFolder, "contract.xsl");
            File.WriteAllText(template, "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'><xsl:template match='/'>"
                + "<p><xsl:value-of select='count(//object)'/><xsl:text>: </xsl:text><xsl:value-of select='//property[name=\"Number\"]/value'/></p></xsl:template></xsl:stylesheet>");
            // A template inside the application folder is applied and its output returned; the
            // count of three is the contract and its two stages.
            Assert.Equal("3: Д-1", Post("manager", RequestDispatcher.ObjectInfoHandlers, request + " template='" + template + "'/>").InnerText);
            string outside = Path.Combine(Path.GetDirectoryName(FFolder), "contract.xsl");
            File.Copy(template, outside);
            // A template outside the application folder is not applied, and the untransformed
            // response comes back.
            Assert.Equal("get-readable-object-data", Post("manager", RequestDispatcher.ObjectInfoHandlers, request + " template='" + outside + "'/>").Name);
        }

        [Fact]
        public void MetadataGivesClassesWithoutServerSecrets()
        {
            XmlElement all = Post("manager", RequestDispatcher.MetadataHandlers, "<metadata/>");
            Assert.NotNull(all.SelectSingleNode("class[@name='Sample/Contract']"));
            // Connection string, driver and server-run input events are removed from the metadata
            // answer.
            Assert.Null(all.SelectSingleNode("connection-string|driver|class/input-event[@run-at='server']"));
            // The object-view text of a class comes back empty.
            Assert.Equal("", Post("manager", RequestDispatcher.MetadataHandlers, "<metadata class='Sample/Contract'/>").SelectSingleNode("class/object-view").InnerText);
            // pattern is an XPath over the metadata; property[2] picks the second property of the
            // stage class.
            Assert.Equal("Title", Post("manager", RequestDispatcher.MetadataHandlers,
                "<metadata pattern=\"class[@name='Sample/ContractStage']/property[2]\"/>").SelectSingleNode("property/@name").Value);
        }

        [Fact]
        public void ProfilesKeepEachUsersSettings()
        {
            // update sets attributes at a path, and insert appends a new element each time.
            Post("clerk", RequestDispatcher.ProfilesHandlers,
                "<profiles><update path='forms/form'><data width='800'/></update><insert path='recent/object'><data id='1'/></insert><insert path='recent/object'><data id='2'/></insert></profiles>");
            XmlElement clerk = Post("clerk", RequestDispatcher.ProfilesHandlers, "<profiles><delete path='recent/object[@id=1]'/><select path='*'/></profiles>");
            // Deleting by attribute leaves only the second recent object, and select returns the
            // whole profile.
            Assert.Equal("<data><forms><form width=\"800\" /></forms><recent><object id=\"2\" /></recent></data>", clerk.InnerXml);
            Assert.True(File.Exists(Path.Combine(FFolder, "UserProfiles", "clerk.xml")));
            // The manager's profile keeps its own width, unaffected by the clerk's change.
            Assert.Equal("640", Post("manager", RequestDispatcher.ProfilesHandlers, "<profiles><select path='forms/form'/></profiles>").SelectSingleNode("data/form/@width").Value);
        }

        [Fact]
        public void DeveloperTemplatesAreSavedAndAppliedOnRequest()
        {
            const string exists = "<method name='SqlSelectTemplateExists'><ClassName>Sample/Contract</ClassName><TemplateName>ByNumber</TemplateName></method>";
            // Methods run in order inside one request: the template shows as existing only after
            // ApplyMetaChanges, not right after SaveSqlSelectTemplate.
            XmlElement saved = Post("manager", RequestDispatcher.DeveloperHandlers, "<methods>" + exists
                + "<method name='SaveSqlSelectTemplate'><ClassName>Sample/Contract</ClassName><sql-select-template name='ByNumber'>SELECT [ID] AS id FROM [Sample_Contract]</sql-select-template></method>"
                + exists + "<method name='ApplyMetaChanges'/>" + exists + "</methods>");
            // Save and apply give empty results.
            Assert.Equal(new[] { "false", "", "false", "", "true" }, Texts(saved, "result"));
            // The saved template is written to _developer.xml under its class.
            Assert.NotNull(Sydaza.Utils.XmlUtils.LoadDocument(Path.Combine(FFolder, "_developer.xml")).SelectSingleNode("meta/class[@name='Sample/Contract']/sql-select-template[@name='ByNumber']"));
            Assert.Equal("Неизвестный метод \"Drop\"", Message(Post("manager", RequestDispatcher.DeveloperHandlers, "<methods><method name='Drop'/></methods>")));
        }

        [Fact]
        public void RegNoAndUserInfo()
        {
            // Each get hands out the next registration number.
            Assert.Equal(new[] { "1", "2" }, new[] { 1, 2 }.Select(i => Post("manager", RequestDispatcher.RegNoHandlers, "<get/>").InnerText));
            XmlElement user = (XmlElement)Post("clerk", RequestDispatcher.UserInfoHandlers, "<get/>").SelectSingleNode("user");
            // The clerk's account, context and caption are given as attributes of the user
            // element.
            Assert.Equal(new[] { "clerk", "Clerks", "Петров П. П." }, new[] { "account", "context", "caption" }.Select(user.GetAttribute));
        }

        [Fact]
        public void DbLinkGivesIdGroupsIdsAndAConverter()
        {
            XmlElement groups = Post("manager", RequestDispatcher.DbLinkHandlers, "<get-id-groups/>");
            Assert.Equal("1", groups.SelectSingleNode("group/@local-id").Value);
            // generate-id returns the requested number of ids, separated by commas.
            string[] ids = Post("manager", RequestDispatcher.DbLinkHandlers, "<generate-id count='3'/>").InnerText.Split(',');
            Assert.Equal(3, ids.Distinct().Count());
            XmlElement converter = Post("manager", RequestDispatcher.DbLinkHandlers, "<create-id-converter><group global-id='{OTHER}' local-id='1'/></create-id-converter>");
            // The unknown global group gets the next local id after the existing group 1.
            Assert.Equal("2", converter.SelectSingleNode("group[@global-id='{OTHER}']/@local-id").Value);
        }

        // 005's save events (issue 28): a new metadata version makes EventsBinderManager load the handlers of this copy.
        private void NewMetadataVersion()
        {
            string meta = Path.Combine(FFolder, "Meta", "meta-app.xml");
            File.WriteAllText(meta, File.ReadAllText(meta).Replace("Version=\"1\"", "Version=\"" + Guid.NewGuid() + "\""));
        }

        [Fact]
        public void SaveEventsRunOnceForEachNestedObject()
        {
            NewMetadataVersion();
            XmlDocument request = new XmlDocument();
            request.LoadXml("<update><object class='Sample/Contract' id='a' state='created'><aggregation role='Sample/ContractStage'>"
                + "<object class='Sample/ContractStage' id='s' state='created'><aggregation role='Sample/Contract'>"
                + "<object class='Sample/Contract' id='b' state='created'/></aggregation></object></aggregation></object></update>");
            ObnoDex.Events.EventsBinderManager events = new ObnoDex.Events.EventsBinderManager(new DataApplication(SampleApp.Id));
            events.HandleEvents("manager", request);
            events.Commit(null);
            // HandleEvents walks the nested update and Commit completes it; the log shows
            // contracts a and b once each, in nesting order, and no line for the stage.
            Assert.Equal(new[] { "a", "b" }, File.ReadAllLines(Path.Combine(FFolder, "Web", "saved-contracts.log")).Select(line => line.Split(' ')[3]));
        }

        [Fact]
        public void AMissingHandlerAssemblyIsLookedForAgainOnEachUpdate()
        {
            NewMetadataVersion();
            string config = Path.Combine(FFolder, "Meta", "_config.xml");
            File.WriteAllText(config, File.ReadAllText(config).Replace("<event-handlers>",
                "<event-handlers><handler class='Sample/Contract' assembly='Missing.dll' type='Missing.Handler'>Missing.Handler, Missing</handler>"));
            CentralServerStandIn.EnsureStarted();
            // Both updates fail: the assembly that was not found on the first try is looked for
            // again on the second.
            Assert.Equal("Error", Post("manager", RequestDispatcher.ObjectDataHandlers, NewContract).Name);
            Assert.Equal("Error", Post("manager", RequestDispatcher.ObjectDataHandlers, NewContract).Name);
        }
    }
}
