/*
 * Sends requests through MiddleTierTests.Post to the dispatcher's handler sets on a copy of the
 * sample. The first test builds orders and lines directly in a session, then runs named SQL
 * template searches, checking the parameter, the scope to one order and the results for each user.
 * The other two post updates whose server-side onsave script either fills Notes or fails to
 * compile. CentralServerStandIn.EnsureStarted is called before each update request.
 */
using System;
using System.Linq;
using System.Threading;
using System.Xml;
using ObnoDex.MiddleTier;
using Sydaza.ObnoDex.Runtime;
using Xunit;

namespace ObnoDex.Tests
{
    // 009's SQL-template search and onsave scripts through the Scripting stand-in, as the dispatcher runs them.
    public class MiddleTierScriptingTests
    {
        private static DataObject AddLine(DataObject order, string product, int quantity)
        {
            // The line is added as a child of the order, so it is saved with it at Commit.
            DataObject line = order.GetChilds("Sample/OrderLine").AddNew();
            line.SetString("Product", product);
            line.SetInteger("Quantity", quantity);
            return line;
        }

        [Fact]
        public void SqlTemplateSearchUsesParametersScopeAndContext()
        {
            SampleApp.Copy();
            DataId orderId;
            string tea, greenTea;
            // The data are created as manager and then serve the searches of both users.
            using (DataSession session = new DataApplication(SampleApp.Id).CreateSession("manager"))
            {
                DataObject order = session["Sample/Order"].AddNew();
                DataObject customer = session["Sample/Customer"].AddNew();
                customer.SetString("Name", "Ромашка");
                order.SetLink("Customer", customer);
                tea = AddLine(order, "Чай", 5).Id.ToString();
                greenTea = AddLine(order, "Чай зелёный", 200).Id.ToString();
                AddLine(order, "Кофе", 1);
                // A matching line on another order, which the scope to the first order must leave
                // out.
                AddLine(session["Sample/Order"].AddNew(), "Чай", 3);
                session.Commit();
                orderId = order.Id;
            }
            // The Product parameter is a pattern ending in %, and scope-path with scope-id limit
            // the search to children of the one order.
            string search = "<sql-select class='Sample/OrderLine' template='ByProduct' scope-path='Sample/Order' scope-id='" + orderId + "'><param name='Product'>Чай%</param></sql-select>";

            XmlElement managers = MiddleTierTests.Post("manager", RequestDispatcher.ObjectInfoHandlers, search);
            // Two of the order's three lines match, and the line on the other order is not
            // counted.
            Assert.Equal("2", managers.GetAttribute("total-count"));
            // Both sides are sorted because the order of the results is not what is checked.
            Assert.Equal(new[] { tea, greenTea }.OrderBy(id => id), managers.SelectNodes("object/@id").Cast<XmlNode>().Select(a => a.Value).OrderBy(id => id));
            XmlElement clerks = MiddleTierTests.Post("clerk", RequestDispatcher.ObjectInfoHandlers, search);
            // The clerk gets only the tea line with quantity 5, not the one with 200, so the same
            // template gives different results per user.
            Assert.Equal(new[] { tea }, clerks.SelectNodes("object/@id").Cast<XmlNode>().Select(a => a.Value));

            // The template filters through a link: the order is found by its customer's name.
            XmlElement byCustomer = MiddleTierTests.Post("manager", RequestDispatcher.ObjectInfoHandlers,
                "<sql-select class='Sample/Order' template='ByCustomerName'><param name='CustomerName'>Ромашка</param></sql-select>");
            Assert.Equal(orderId.ToString(), byCustomer.SelectSingleNode("object/@id").Value);
        }

        [Fact]
        public void UpdateRunsTheOnsaveScriptThatChangesTheSavedObject()
        {
            SampleApp.Copy();
            CentralServerStandIn.EnsureStarted();
            // c1 and c2 are client-side ids, and the id-map returns their saved ids.
            XmlElement idMap = MiddleTierTests.Post("manager", RequestDispatcher.ObjectDataHandlers,
                "<update><object class='Sample/Order' id='c1' state='created'><Number>17</Number></object>"
                + "<object class='Sample/Order' id='c2' state='created'><Number>18</Number><Notes>Срочно</Notes></object></update>");
            Assert.Equal("id-map", idMap.Name);
            string id = idMap.SelectSingleNode("id[@old='c1']/@new").Value;
            // The onsave script wrote Notes on the saved object, and that value comes back in
            // additional-server-updates under the new id.
            Assert.Equal("Заказ 17 оформил Иванов И. И.", idMap.SelectSingleNode("additional-server-updates/object[@id='" + id + "']/Notes").InnerText);
            // Only what the server changed comes back: not the client's own values, not the unchanged second order.
            Assert.Null(idMap.SelectSingleNode("additional-server-updates/object[@id='" + id + "']/Number"));
            Assert.Single(idMap.SelectNodes("additional-server-updates/object"));
            // A new application instance reads the stored row, showing the script's value was
            // saved, not only reported.
            using (DataSession session = new DataApplication(SampleApp.Id).CreateSession("manager"))
                Assert.Equal("Заказ 17 оформил Иванов И. И.", session["Sample/Order"][new DataId(id)].GetString("Notes"));
        }

        [Fact]
        public void ScriptTheStandInCannotRunGivesTheScriptError()
        {
            string meta = System.IO.Path.Combine(SampleApp.Copy(), "Meta", "meta-app.xml");
            // An unterminated For loop is appended after the End If that ends the onsave script,
            // so the script no longer compiles.
            System.IO.File.WriteAllText(meta, System.IO.File.ReadAllText(meta).Replace("End If</input-event>", "End If\nFor i = 1 To 3</input-event>"));
            CentralServerStandIn.EnsureStarted();
            XmlElement error = MiddleTierTests.Post("manager", RequestDispatcher.ObjectDataHandlers,
                "<update><object class='Sample/Order' id='c1' state='created'><Number>17</Number></object></update>");
            // The compile failure comes back as an Error element rather than as an exception.
            Assert.Equal("Error", error.Name);
            // The message names the input event and the class, then the script's line number, the
            // error and the text of the appended line.
            Assert.Equal("Событие ввода \"onsave\" класса \"Sample/Order\".\nОшибка компиляции скрипта (строка 4): Синтаксическая ошибка\nFor i = 1 To 3",
                error.SelectSingleNode("Message").InnerText);
        }
    }
}
