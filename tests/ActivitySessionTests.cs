using System;
using System.Linq;
using ObnoDex.Sample.Activity;
using Sydaza.ObnoDex.Activity;
using Sydaza.ObnoDex.Runtime;
using Xunit;

namespace ObnoDex.Tests
{
    // The process engine of 001 (ActivitySession, ActivityState) with the sample's process СогласованиеЗаказа
    // (apps/Sample/Activity, named in tests/App.config): manager has the roles Manager and Clerk, boss only
    // Manager, clerk only Clerk, guest none.
    public class ActivitySessionTests
    {
        private readonly DataId FOrderId;

        public ActivitySessionTests()
        {
            SampleApp.Copy();
            using (DataSession session = Open("manager"))
            {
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
                session.Commit();
                FOrderId = order.Id;
            }
        }

        private static DataSession Open(string user)
        {
            return new DataApplication(SampleApp.Id).CreateSession(user);
        }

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
                Assert.Equal(new[] { typeof(СогласованиеЗаказа) }, activities.GetCurrentUserNewStateTypes());
                СогласованиеЗаказа top = new СогласованиеЗаказа();
                activities.AddNew(top);
                var request = (СогласованиеЗаказа.Заявка)ActivityUtils.FindSuitableActiveSubState(top, null, activities.CurrentActorRoleNames);
                request.AssignExecutor(activities.CurrentActor);
                request.Заказ = session["Sample/Order"][FOrderId];
                request.Комментарий = comment;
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
                var request = (СогласованиеЗаказа.Заявка)activities.Get(requestId);
                Assert.Equal(new DateTime(2030, 1, 2), request.Срок);
                Assert.Equal("101", request.Заказ.GetString("Number"));
                request.ОтправитьНаСогласование();
                Assert.False(request.IsActive);
                ActivityState approval = ActivityUtils.FindSuitableActiveSucessor(request, new[] { "clerk" });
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
                activities.GetCurrentUserActivities(out ActivityState[] unassigned, out ActivityState[] executing);
                var state = (СогласованиеЗаказа.Согласование)executing.Single();
                Assert.Empty(unassigned);
                Assert.Throws<ActivityException>(() => state.Готово());
                activities.Rollback();
                state = (СогласованиеЗаказа.Согласование)activities.Get(approval.Id);
                state.Согласовано = true;
                state.Готово();
                Assert.False(state.GetTop().IsActive);
                activities.Commit();

                Assert.Empty(activities.GetAllTopActivitiesIds());
                DataId topId = activities.GetAllTopHistoryActivitiesIds().Single();
                StateHistory history = activities.GetActivityStateHistory(approval.Id, out StateHistory top);
                Assert.Equal(topId, top.StateId);
                Assert.Equal("Согласование заказа", top.Name);
                StateHistory request = top.Start.Cast<StateHistory>().Single();
                Assert.Equal(new[] { "Заявка", "Согласование" }, new[] { request.Name, request.Next[0].Name });
                Assert.Same(history, request.Next[0]);
                Assert.Equal(new DateTime(2030, 1, 2), ((StateHistoryDateTimeProperty)request.GetPropertyByName("Срок")).Value);
                Assert.Equal(FOrderId, ((StateHistoryDataObjectProperty)top.GetPropertyByName("Заказ")).ObjectId);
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
            ActivityState approval = SendForApproval("boss", StartRequest("boss", ""));
            Assert.Null(approval.Executor);
            using (DataSession session = Open("guest"))
            {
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
                state.ExpirationDate = DateTime.Now.AddHours(-1);
                activities.Commit();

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
    }
}
