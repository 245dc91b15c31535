/*
 * Runs the process engine end to end on a fresh copy of the sample application. xUnit builds a new
 * instance for every test, so each one starts from the same seed: two roles, four actors and one
 * committed order. The tests then open short sessions as different accounts to start, send,
 * reassign, finish and expire the process's steps. Each new session finds what an earlier one
 * committed only through stored ids. The later tests render pages through HttpHandlerRun to check
 * that histories, info fields, charts and search results encode markup, and check how editors and
 * member setting handle the values they are given.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using ActivityWebApp;
using ObnoDex.Sample.Activity;
using Sydaza.ObnoDex.Activity;
using Sydaza.ObnoDex.Runtime;
using Sydaza.ObnoDex.ServerUI;
using Sydaza.ObnoDex.Web;
using Sydaza.Web.UI;
using Xunit;

namespace ObnoDex.Tests
{
    // The process engine of 001 (ActivitySession, ActivityState) with the sample's process СогласованиеЗаказа
    // (apps/Sample/Activity, named in tests/App.config): manager has the roles Manager and Clerk, boss only
    // Manager, clerk only Clerk, guest none.
    public class ActivitySessionTests
    {
        /// <summary>
        /// Id of the order committed by the constructor. StartRequest links each request to it, and
        /// the history test compares the order id recorded on the top process with it.
        /// </summary>
        private readonly DataId FOrderId;

        /// <summary>
        /// SampleApp.Copy is called first, so the session below works on a fresh copy rather than
        /// on data left by another test.
        /// </summary>
        public ActivitySessionTests()
        {
            SampleApp.Copy();
            using (DataSession session = Open("manager"))
            {
                // The roles, actors and order are all created in one session and saved by the
                // single Commit at the end. The actors link to roles that are not yet saved.
                DataObject manager = session["Activity/Role"].AddNew();
                manager.SetString("Name", "Manager");
                DataObject clerk = session["Activity/Role"].AddNew();
                clerk.SetString("Name", "Clerk");
                AddActor(session, "manager", manager, clerk);
                AddActor(session, "boss", manager);
                AddActor(session, "clerk", clerk);
                AddActor(session, "guest");
                DataObject order = session["Sample/Order"].AddNew();
                order.SetString("Number", "101");
                // The order's id is read after Commit and kept in a field, because every later
                // session is a new one and can reach the order only by its id.
                session.Commit();
                FOrderId = order.Id;
            }
        }

        /// <summary>
        /// Every call creates a new DataApplication on the copied sample and opens a session for
        /// the given account. Callers dispose the session through using.
        /// </summary>
        private static DataSession Open(string user)
        {
            return new DataApplication(SampleApp.Id).CreateSession(user);
        }

        /// <summary>
        /// The actor's Name is the account plus " name", which the history test checks as "manager
        /// name" and "clerk name". Each role becomes one LinkActorWithRole child, so guest, passed
        /// no roles, gets no links.
        /// </summary>
        private static void AddActor(DataSession session, string account, params DataObject[] roles)
        {
            DataObject actor = session["Activity/Actor"].AddNew();
            actor.SetString("Name", account + " name");
            actor.SetString("Account", account);
            foreach (DataObject role in roles)
                actor.GetChilds("Activity/LinkActorWithRole").AddNew().SetLink("Role", role);
        }

        // Starts the process as the user, fills the request (its first step, given to the user) and commits.
        private DataId StartRequest(string user, string comment)
        {
            using (DataSession session = Open(user))
            {
                ActivitySession activities = new ActivitySession(session);
                // Expects СогласованиеЗаказа to be the only type this user may start. Both callers
                // pass manager or boss, and both have the Manager role.
                Assert.Equal(new[] { typeof(СогласованиеЗаказа) }, activities.GetCurrentUserNewStateTypes());
                СогласованиеЗаказа top = new СогласованиеЗаказа();
                activities.AddNew(top);
                // The cast fails unless the matching active sub-state of the new top state is the
                // Заявка step.
                var request = (СогласованиеЗаказа.Заявка)ActivityUtils.FindSuitableActiveSubState(top, null, activities.CurrentActorRoleNames);
                // The request is given to the starting user, so SendForApproval sees that user as
                // the previous executor.
                request.AssignExecutor(activities.CurrentActor);
                request.Заказ = session["Sample/Order"][FOrderId];
                request.Комментарий = comment;
                // This fixed date is checked again after it is read back in SendForApproval and in
                // the history test.
                request.Срок = new DateTime(2030, 1, 2);
                activities.Commit();
                return request.Id;
            }
        }

        // Reads the request back in a new session (the SOAP data with a DateTime and a DataObject) and sends it on.
        private static ActivityState SendForApproval(string user, DataId requestId)
        {
            using (DataSession session = Open(user))
            {
                ActivitySession activities = new ActivitySession(session);
                // Get rebuilds the step from its stored data. The two asserts check that the
                // DateTime and the order reference survive that round trip.
                var request = (СогласованиеЗаказа.Заявка)activities.Get(requestId);
                Assert.Equal(new DateTime(2030, 1, 2), request.Срок);
                Assert.Equal("101", request.Заказ.GetString("Number"));
                // Sending ends the request, as IsActive shows, and leaves an active successor for
                // FindSuitableActiveSucessor to find.
                request.ОтправитьНаСогласование();
                Assert.False(request.IsActive);
                // The role name is passed as "clerk" in lower case, while the role was created as
                // "Clerk".
                ActivityState approval = ActivityUtils.FindSuitableActiveSucessor(request, new[] { "clerk" });
                // The approval is returned after its session is disposed, and callers use only its
                // Id and Executor.
                activities.Commit();
                return approval;
            }
        }

        [Fact]
        public void ProcessGoesThroughItsStepsAndLeavesItsHistory()
        {
            DataId requestId = StartRequest("manager", "Срочно");
            ActivityState approval = SendForApproval("manager", requestId);
            // Next gives the successor to the previous executor when he has its role.
            Assert.Equal("manager", approval.Executor.GetString("Account"));

            // The reassignment runs in its own session as manager: the clerk actor is picked by
            // role name, then by account.
            using (DataSession session = Open("manager"))
            {
                ActivitySession activities = new ActivitySession(session);
                ActivityState state = activities.Get(approval.Id);
                DataObject clerk = activities.GetActorsByRoleNames(new[] { "clerk" }).Single(a => a.GetString("Account") == "clerk");
                state.AssignExecutor(clerk);
                activities.Commit();
            }
            using (DataSession session = Open("clerk"))
            {
                ActivitySession activities = new ActivitySession(session);
                // unassigned holds steps offered to the user by role, and executing holds steps
                // already given to the user. After the reassignment the clerk has only the
                // approval, in executing.
                activities.GetCurrentUserActivities(out ActivityState[] unassigned, out ActivityState[] executing);
                var state = (СогласованиеЗаказа.Согласование)executing.Single();
                Assert.Empty(unassigned);
                // Готово is refused while Согласовано is unset. Rollback then discards that
                // attempt, and the step is read again from the session before it is set and
                // finished.
                Assert.Throws<ActivityException>(() => state.Готово());
                activities.Rollback();
                state = (СогласованиеЗаказа.Согласование)activities.Get(approval.Id);
                state.Согласовано = true;
                state.Готово();
                Assert.False(state.GetTop().IsActive);
                activities.Commit();

                // Once the top process is inactive, it drops out of the active ids and appears
                // exactly once among the history ids.
                Assert.Empty(activities.GetAllTopActivitiesIds());
                DataId topId = activities.GetAllTopHistoryActivitiesIds().Single();
                // Returns the approval's history node and, through the out parameter, the top
                // process's node. Assert.Same below shows that both lead to one linked graph of
                // nodes rather than to copies.
                StateHistory history = activities.GetActivityStateHistory(approval.Id, out StateHistory top);
                Assert.Equal(topId, top.StateId);
                Assert.Equal("Согласование заказа", top.Name);
                StateHistory request = top.Start.Cast<StateHistory>().Single();
                Assert.Equal(new[] { "Заявка", "Согласование" }, new[] { request.Name, request.Next[0].Name });
                Assert.Same(history, request.Next[0]);
                // History properties keep typed values: a DateTime for Срок on the request and the
                // order's id for Заказ on the top process.
                Assert.Equal(new DateTime(2030, 1, 2), ((StateHistoryDateTimeProperty)request.GetPropertyByName("Срок")).Value);
                Assert.Equal(FOrderId, ((StateHistoryDataObjectProperty)top.GetPropertyByName("Заказ")).ObjectId);
                // The approval's execution stages list one entry for each executor in turn.
                // Manager comes first, from sending, then clerk, whose stage has an end date
                // because he finished the step.
                var stages = ExecutionStage.GetExecutionStages(session["Activity/State"][approval.Id].GetChilds("Activity/ExecutionStage"));
                Assert.Equal(new[] { "manager name", "clerk name" }, stages.Select(s => s.ExecutorName));
                Assert.NotEqual(DateTime.MinValue, stages[1].EndDate);
                // The search page's condition (its query lower-cased): '%' + ? + '%' joins strings in SQLite, LIKE ignores the case of any letter.
                Assert.Single(session["Activity/State"].Query("", "[SearchIndex] like '%' + ? + '%'", "срочно"));
            }
        }

        [Fact]
        public void UnassignedStepIsOfferedByRoleTakenAndReturnedWhenExpired()
        {
            // boss lacks the Clerk role that the approval is offered under, so sending leaves the
            // approval with no executor.
            ActivityState approval = SendForApproval("boss", StartRequest("boss", ""));
            Assert.Null(approval.Executor);
            using (DataSession session = Open("guest"))
            {
                // guest has no roles, so nothing is offered to him and nothing is assigned to him.
                new ActivitySession(session).GetCurrentUserActivities(out ActivityState[] unassigned, out ActivityState[] executing);
                Assert.Empty(unassigned.Concat(executing));
            }
            using (DataSession session = Open("clerk"))
            {
                ActivitySession activities = new ActivitySession(session);
                activities.GetCurrentUserActivities(out ActivityState[] unassigned, out ActivityState[] executing);
                ActivityState state = unassigned.Single();
                Assert.Empty(executing);
                state.AssignExecutor(activities.CurrentActor);
                // Backdating the expiration by an hour makes the taken step already expired for
                // CheckExpirations.
                state.ExpirationDate = DateTime.Now.AddHours(-1);
                activities.Commit();

                // CheckExpirations returns an empty collection here, yet the next session finds
                // the step without an executor and with a future expiration. The second Commit
                // stores those changes.
                Assert.Empty(activities.CheckExpirations());
                activities.Commit();
            }
            using (DataSession session = Open("clerk"))
            {
                ActivityState state = new ActivitySession(session).Get(approval.Id);
                Assert.False(DataObject.Assigned(state.Executor));
                Assert.True(state.ExpirationDate > DateTime.Now);
            }
        }

        [Fact]
        public void UserWithoutExecutorHasNoActivities()
        {
            // "stranger" has no Activity/Actor row. GetCurrentUserActivities gives two empty
            // arrays for such a user rather than throwing.
            using (DataSession session = Open("stranger"))
            {
                new ActivitySession(session).GetCurrentUserActivities(out ActivityState[] unassigned, out ActivityState[] executing);
                Assert.Empty(unassigned.Concat(executing));
            }
        }

        [Fact]
        public void ConcurrentStartsGetDistinctNumbers()
        {
            // Two tasks, each with its own session, draw 50 numbers each. LongRunning asks for a
            // dedicated thread for each task, so the two loops can overlap. Sorted together, the
            // 100 numbers must be exactly 1 to 100: no number repeats or is skipped, and numbering
            // on a fresh copy starts at 1.
            int[][] numbers = Task.WhenAll(Enumerable.Range(0, 2).Select(_ => Task.Factory.StartNew(() =>
            {
                using (DataSession session = Open("manager"))
                    return Enumerable.Range(0, 50).Select(i => ActivityUtils.GetNextRcpActivityNumber(session.Db)).ToArray();
            }, TaskCreationOptions.LongRunning))).Result;
            Assert.Equal(Enumerable.Range(1, 100), numbers.SelectMany(n => n).OrderBy(n => n));
        }

        // A step with a plain-text info field. The same string in two fields: SOAP writes the second as a reference to the first.
        [Serializable]
        public class NoteState : ActivityState
        {
            /// <summary>
            /// Both strings hold markup, so every page that shows them can be checked for encoding.
            /// Items stays null until the last test sets it.
            /// </summary>
            [UiInfo]
            public string Note = "<b>x</b>";
            public string Copy = "<b>x</b>";
            public IList Items;
        }

        /// <summary>
        /// Builds an unsaved Activity/State row holding a serialized NoteState and a start date,
        /// then wraps it in a StateHistory. Nothing is committed, so disposing the session drops
        /// the row.
        /// </summary>
        private static StateHistory History(DataSession session)
        {
            DataObject data = session["Activity/State"].AddNew();
            data.SetString("Data", ActivityUtils.Serialize(new NoteState()));
            ((DateTimeProperty)data["StartDate"]).Value = DateTime.Now;
            return new StateHistory(data);
        }

        [Fact]
        public void HistoryReadsReferencedValuesAndPagesEncodeText()
        {
            using (DataSession session = Open("manager"))
                History(session);
            // The site reads an application again (MiddleTier's methods request): a history reads the new metadata.
            new DataApplication(SampleApp.Id).Reload();
            // The Copy value comes back as the full string, so the SOAP reference to Note's equal
            // string is resolved on reading.
            using (DataSession session = Open("manager"))
                Assert.Equal("<b>x</b>", History(session).GetPropertyByName("Copy").ToString());

            string html = HttpHandlerRun.Run(typeof(TextPage), "http://localhost/text.aspx", "");
            Assert.Contains("<td class=\"value\">&lt;b&gt;x&lt;/b&gt;</td>", html);
            Assert.Contains("<span>&lt;b&gt;x&lt;/b&gt;</span>", html);
            Assert.Contains("&lt;b&gt;x&lt;/b&gt;", html.Substring(html.IndexOf("class=\"Caption\"")));
            Assert.Contains("navigate(&#39;a\\u0027b&#39;)", html);
            // The request's own check refuses a query with a tag.
            Assert.Contains("По запросу 'a &lt; b' не найдено", HttpHandlerRun.Run(typeof(SearchPage), "http://localhost/search.aspx", "search=a < b"));
        }

        // Run by HttpHandlerRun (System.Web's encoding and pages read the web configuration): the step's history
        // table and info field, a chart row and an interval's address with a quote.
        public class TextPage : Page
        {
            protected override void OnInit(EventArgs e)
            {
                // The history table is built while the session is still open. The session is
                // disposed before the rest of the page is assembled.
                using (DataSession session = Open("manager"))
                    Controls.Add(ActivityUtils.CreateActivityHistoryDetailsTable(History(session), session));
                Panel info = new Panel();
                EmployeeActivityWebForm page = new EmployeeActivityWebForm();
                // Reflection sets the form's private FInfoPanel and calls its private
                // CreateInfoControls, so the form's own code for info fields runs without the
                // form's page lifecycle.
                typeof(EmployeeActivityWebForm).GetField("FInfoPanel", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(page, info);
                typeof(EmployeeActivityWebForm).GetMethod("CreateInfoControls", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(page, new object[] { new NoteState() });
                Controls.Add(info);
                GanttChartControl chart = new GanttChartControl();
                // The markup in the row caption is checked in the chart's output, and "a'b" is
                // checked in the navigate call.
                chart.AddNewRow("<b>x</b>").AddNewInterval(DateTime.Today, DateTime.Today, "", "a'b");
                Controls.Add(chart);
                base.OnInit(e);
            }
        }

        // The bare request of HttpHandlerRun has no server variables: the pages get their session here.
        private static void OpenSession(WebPage page)
        {
            // Puts an open manager session into WebPage's private FSession field. That session is
            // not disposed here.
            typeof(WebPage).GetField("FSession", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(page, Open("manager"));
        }

        public class SearchPage : SearchWebForm
        {
            protected override void OnInit(EventArgs e)
            {
                OpenSession(this);
                // PlaceHolder1 is created and added before base.OnInit runs, so the search form
                // has a placeholder when it initializes.
                Controls.Add(PlaceHolder1 = new PlaceHolder());
                base.OnInit(e);
            }
        }

        // A reference editor without classes in a form whose id is not Form1.
        public class BoxPage : WebPage
        {
            protected override void OnInit(EventArgs e)
            {
                OpenSession(this);
                // The form's id is MainForm, and the asserted script refers to
                // MainForm(controlId), so the editor's script takes the id of the form it is in.
                HtmlForm form = new BareForm { ID = "MainForm" };
                Controls.Add(form);
                form.Controls.Add(new DataObjectBox { ID = "box" });
                base.OnInit(e);
            }
        }

        // A form that is not the page's Form (whose rendering needs a browser): it writes its controls and scripts only.
        public class BareForm : HtmlForm
        {
            /// <summary>
            /// Overridden without calling base, so HtmlForm's own initialization does not run.
            /// </summary>
            protected override void OnInit(EventArgs e)
            {
            }

            protected override void Render(HtmlTextWriter writer)
            {
                RenderChildren(writer);
            }
        }

        [Fact]
        public void EditorsTakeWhatThePostAndTheStepGive()
        {
            string html = HttpHandlerRun.Run(typeof(BoxPage), "http://localhost/box.aspx", "");
            Assert.Contains("set objectRef = MainForm(controlId)", html);
            Assert.Contains("Не задан", html);

            DateTimeBox box = new DateTimeBox { Value = new DateTime(2030, 1, 2) };
            // Unparsable text and a missing field both return false, and Value keeps its earlier
            // date.
            Assert.False(box.LoadPostData("d", new NameValueCollection { { "d", "abc" } }));
            Assert.False(box.LoadPostData("d", new NameValueCollection()));
            Assert.Equal(new DateTime(2030, 1, 2), box.Value);

            NoteState state = new NoteState();
            ArrayList items = new ArrayList();
            // Assert.Same shows that SetMemberValue stores the very list instance given to it in
            // the field.
            ActivityUtils.SetMemberValue(typeof(NoteState).GetField("Items"), state, items);
            Assert.Same(items, state.Items);
        }
    }
}
