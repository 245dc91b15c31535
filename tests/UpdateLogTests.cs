/*
 * Three sessions on a copied sample app make the update log: a manager adds an order and a
 * customer, a clerk changes the order number, and the manager deletes the order with logging
 * disabled. The test then posts filters to UpdateLogService in-process and checks the JSON it
 * returns for user, class, operation and an open-ended date range. Finally it moves the day's CSV
 * into Log/archive.zip and checks that the same changes are still found. Query builds and decodes
 * each request, and Path walks into the decoded result.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using Ionic.Zip;
using ObnoDex.MiddleTier;
using Sydaza.ObnoDex.Runtime;
using Sydaza.ParserSupport;
using Xunit;

namespace ObnoDex.Tests
{
    // Commits write Log/yyyy-MM-dd.csv; UpdateLogService reads it (and the zipped days) and filters the changes.
    public class UpdateLogTests
    {
        /// <summary>
        /// Both StartDate and EndDate are today, so only this run's log day is read; the caller's
        /// filter fields are appended and the decoded JSON is cast to an array, whose elements the
        /// asserts read as having a User and a Classes list.
        /// </summary>
        private static object[] Query(string fields)
        {
            string today = DateTime.Today.ToString("yyyy-MM-dd");
            return (object[])Json.Decode(HttpHandlerRun.Run(typeof(UpdateLogService), "http://127.0.0.1/UpdateLog.ashx", "App=sample&StartDate=" + today + "&EndDate=" + today + "&" + fields, "POST"));
        }

        /// <summary>
        /// An int step indexes a list and any other step keys a dictionary, so Path(x, 0, "User")
        /// reads x[0]["User"]; a step of the wrong kind fails on the cast.
        /// </summary>
        private static object Path(object json, params object[] steps)
        {
            foreach (object step in steps)
                json = step is int ? ((IList)json)[(int)step] : ((IDictionary)json)[step];
            return json;
        }

        [Fact]
        public void ServiceReturnsSavedChangesFilteredByUserClassAndOperation()
        {
            string folder = SampleApp.Copy();
            DataId orderId;
            using (DataSession session = new DataApplication(SampleApp.Id).CreateSession("manager"))
            {
                DataObject order = session["Sample/Order"].AddNew();
                order.SetString("Number", "1");
                DataObject customer = session["Sample/Customer"].AddNew();
                customer.SetString("Name", "Ромашка");
                order.SetLink("Customer", customer);
                session.Commit();
                orderId = order.Id;
            }
            using (DataSession session = new DataApplication(SampleApp.Id).CreateSession("clerk"))
            {
                session["Sample/Order"][orderId].SetString("Number", "2");
                session.Commit();
            }
            using (DataSession session = new DataApplication(SampleApp.Id).CreateSession("manager"))
            {
                session["Sample/Order"][orderId].Delete();
                // With the log disabled this delete is not recorded, which is why the NeedDeleted
                // query below comes back empty.
                session.UpdateLogMode = UpdateLogMode.Disable;
                session.Commit();
            }

            // The filter says CLERK while the session user is clerk, so the single match shows the
            // user filter ignores case.
            object[] byClerk = Query("User=CLERK&NeedNew=true&NeedModified=true&NeedDeleted=true");
            Assert.Single(byClerk);
            Assert.Equal("clerk", Path(byClerk, 0, "User"));
            Assert.Equal("Заказ", Path(byClerk, 0, "Classes", 0, "Caption"));
            Assert.Equal(orderId.ToString(), Path(byClerk, 0, "Classes", 0, "Modified", 0, "ObjectId"));
            IDictionary change = (IDictionary)Path(byClerk, 0, "Classes", 0, "Modified", 0, "Properties", 0);
            // One changed property carries its name, caption, old value "1" and new value "2".
            Assert.Equal(new object[] { "Number", "Номер", "1", "2" }, new[] { change["PropertyName"], change["Caption"], change["OldValue"], change["NewValue"] });

            // Only the manager's first commit created a customer, and the class filter leaves just
            // that class in its entry.
            object[] newCustomers = Query("ClassName=Sample/Customer&NeedNew=true");
            Assert.Single(newCustomers);
            Assert.Equal("manager", Path(newCustomers, 0, "User"));
            Assert.Single((IList)Path(newCustomers, 0, "Classes"));
            Assert.Equal("Ромашка", Path(newCustomers, 0, "Classes", 0, "New", 0, "Properties", 0, "Value"));
            Assert.Empty(Query("NeedDeleted=true"));
            // EndDate is left out, and the customer is still found.
            string openEnded = "App=sample&StartDate=" + DateTime.Today.ToString("yyyy-MM-dd") + "&ClassName=Sample/Customer&NeedNew=true";
            Assert.Single((object[])Json.Decode(HttpHandlerRun.Run(typeof(UpdateLogService), "http://127.0.0.1/UpdateLog.ashx", openEnded, "POST")));

            // All the logged commits of this run went into a single day's CSV in the Log folder.
            string csv = Directory.GetFiles(System.IO.Path.Combine(folder, "Log"), "*.csv").Single();
            using (ZipFile zip = new ZipFile())
            {
                zip.AddFile(csv, "");
                zip.Save(System.IO.Path.Combine(folder, "Log", "archive.zip"));
            }
            File.Delete(csv);
            // Once the CSV exists only inside the zip, the new and modified queries still return
            // the manager's and the clerk's entries.
            Assert.Equal(2, Query("NeedNew=true&NeedModified=true").Length);
        }
    }
}
