/*
 * Checks the administration model of a fresh sample copy. It loads the users and their contexts,
 * renames a context, adds a role and commits. A new DataApplication must then see the change in
 * its settings, and a new AdministrationSession must see it too.
 */
using System.Linq;
using System.Xml;
using ObnoDex.MiddleTier.Administration;
using Sydaza.ObnoDex.Runtime;
using Xunit;

namespace ObnoDex.Tests
{
    // The administration model over Meta/users.xml, contexts.xml, roles.xml, policies.xml and denies.xml.
    public class AdministrationTests
    {
        [Fact]
        public void SessionLoadsChangesRenamesAContextAndSaves()
        {
            SampleApp.Copy();
            AdministrationSession admin = new AdministrationSession(new DataApplication(SampleApp.Id));
            // Users come in the order manager, then clerk, and no security roles exist at first.
            Assert.Equal(new[] { "manager", "clerk" }, admin.Users.Select(user => user.WindowsAccount));
            Context clerks = admin.Users.Single(user => user.WindowsAccount == "clerk").Context;
            Assert.Equal("Операторы", clerks.Caption);
            Assert.True(clerks.IsRoleEnabled("Clerk"));
            Assert.False(admin.RoleList.HasItems);

            // Renaming a context changes the ContextName of every user in it, while manager's
            // context stays Managers.
            clerks.Name = "Operators";
            Assert.Equal("Operators", admin.Users.Single(user => user.WindowsAccount == "clerk").ContextName);
            Assert.Equal("Managers", admin.Users.Single(user => user.WindowsAccount == "manager").ContextName);
            ((SecurityRole)admin.RoleList.CreateItem()).Name = "Auditor";
            admin.Commit();

            DataApplication app = new DataApplication(SampleApp.Id);
            Assert.Equal("Operators", app.Settings.Users.FindByAccount("clerk").ContextName);
            Assert.NotNull(app.Settings.SourceNode.SelectSingleNode("context[@name='Operators']/Clerk[@type='role']"));
            AdministrationSession reloaded = new AdministrationSession(app);
            // The lookup by "operators" finds the context named "Operators", and it is the same
            // object the user refers to. RoleList.Find likewise finds "Auditor" by "auditor".
            Assert.Same(reloaded.FindContextByName("operators"), reloaded.Users.Single(user => user.WindowsAccount == "clerk").Context);
            Assert.Equal(1, reloaded.RoleList.Count);
            Assert.NotNull(reloaded.RoleList.Find("name", "auditor"));
        }
    }
}
