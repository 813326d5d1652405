/*
 * Exercises the PSNativeHandler entries that change the organization: calendar permission, mailbox
 * and database permissions, role assignment and test mailbox creation. The effect is checked
 * either in org.json, read from the folder StandIn.Start returns, or with a show command run
 * before and after the job. Rows printed by the first run therefore show the state before the job.
 */
using System.IO;
using System.Text.Json.Nodes;
using Xunit;

namespace Tests
{
    /// <summary>
    /// P18, P19, P20 and P23 through a real JVM. Their entry points take no snap-in, so each test
    /// first runs a P1 Get- command that caches the server's local session, and runs it again after
    /// the job to show the change.
    /// </summary>
    public class ProvisioningJobTests
    {
        /// <summary>
        /// Alice already grants svc FullAccess, so granting it again reports an existing entry. DB1
        /// and DB2 sit on the two servers that setMbxPermission is given.
        /// </summary>
        private const string Org = """
            {
              "Mailboxes": [
                { "Name": "Alice", "Alias": "alice",
                  "Permissions": [ { "User": "CONTOSO\\svc", "AccessRights": ["FullAccess"], "IsInherited": false, "Deny": false } ] },
                { "Name": "Brian O'Neil", "Alias": "oneil",
                  "Folders": [ { "Name": "Calendar", "FolderPath": "/Calendar", "Permissions": [ { "User": "Default", "AccessRights": ["AvailabilityOnly"] } ] } ] }
              ],
              "Databases": [ { "Name": "DB1", "Server": "EX01" }, { "Name": "DB2", "Server": "EX02" } ]
            }
            """;

        /// <summary>
        /// Prefix of every command error for EX01; tests append the message.
        /// </summary>
        private const string Failed = "error EX01|ERROR|COMMAND_FAILED|PowerShell|Command|";

        [Fact]
        public void SetCalendarPermissionGrantsReviewerAndReportsAMissingMailbox()
        {
            string dir = StandIn.Start(Org);
            // The first call only caches EX01's session, since setCalendarpermission takes no
            // snap-in.
            string output = JavaJob.Run("""
                ps.executeCommand("EX01", uri, "Get-Mailbox -Identity oneil", new String[] { "Name" }, creds, listener, errors, snapIn);
                ps.setCalendarpermission("EX01", uri, creds, errors, "CONTOSO", "svc", new String[] { "nobody", "Brian O'Neil" });
                """);

            // After the job, the second mailbox's Calendar keeps Default and gains svc as
            // Reviewer, appended last.
            JsonNode org = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "org.json")));
            Assert.Equal("""[{"User":"Default","AccessRights":["AvailabilityOnly"]},{"User":"CONTOSO\\svc","AccessRights":["Reviewer"]}]""",
                         org["Mailboxes"][1]["Folders"][0]["Permissions"].ToJsonString());
            // nobody fails and is reported, yet Brian O'Neil is still granted afterwards.
            Assert.Equal("row {Name=Brian O'Neil}\n" + Failed + "The operation couldn't be performed because object 'nobody' couldn't be found.\n", output);
        }

        [Fact]
        public void SetMbxPermissionGrantsEachServersDatabasesAndEachMailboxAndReportsAnExistingGrant()
        {
            StandIn.Start(Org);
            // The show command doubles the apostrophe inside a single-quoted PowerShell string.
            // Its first run prints nothing, so every row in the output comes from the run after
            // the job.
            string output = JavaJob.Run("""
                String show = "Get-ADPermission DB1; Get-ADPermission DB2; Get-MailboxPermission 'Brian O''Neil'";
                String[] columns = new String[] { "Identity", "User", "AccessRights", "ExtendedRights" };
                ps.executeCommand("EX01", uri, show, columns, creds, listener, errors, snapIn);
                ps.setMbxPermission("EX01", uri, creds, errors, "CONTOSO", "svc", new String[] { "EX01", "EX02" }, new String[] { "alice", "Brian O'Neil" });
                ps.executeCommand("EX01", uri, show, columns, creds, listener, errors, snapIn);
                """);

            // Both databases gain an ExtendedRight row with Receive-As for svc. The mailbox shows
            // only the new FullAccess, while alice's existing grant produces the error.
            Assert.Equal("row {AccessRights=ExtendedRight;, ExtendedRights=Receive-As;, Identity=DB1, User=CONTOSO\\svc}\n"
                         + "row {AccessRights=ExtendedRight;, ExtendedRights=Receive-As;, Identity=DB2, User=CONTOSO\\svc}\n"
                         + "row {AccessRights=FullAccess;, ExtendedRights=, Identity=Brian O'Neil, User=CONTOSO\\svc}\n"
                         + Failed + "An existing permission entry was found for user: CONTOSO\\svc.\n", output);
        }

        [Fact]
        public void AssignRolePermissionAssignsTheRolesThatTheJobsReadThrough()
        {
            StandIn.Start(Org);
            // svc has no assignments beforehand, so all three rows come from the second show run.
            string output = JavaJob.Run("""
                String show = "Get-ManagementRoleAssignment -RoleAssignee 'CONTOSO\\svc'";
                ps.executeCommand("EX01", uri, show, new String[] { "Role" }, creds, listener, errors, snapIn);
                ps.assignRolePermission("EX01", uri, creds, errors, "CONTOSO", "svc");
                ps.executeCommand("EX01", uri, show, new String[] { "Role" }, creds, listener, errors, snapIn);
                """);

            Assert.Equal("row {Role=View-Only Configuration}\nrow {Role=View-Only Recipients}\nrow {Role=Audit Logs}\n", output);
        }

        [Fact]
        public void CreateTestUserMbxCreatesTheMailboxOnceWithAnApostropheInItsName()
        {
            StandIn.Start(Org);
            // The same name is created twice. The password contains $ and an apostrophe and passes
            // through as literal text.
            string output = JavaJob.Run("""
                String show = "Get-Mailbox -OrganizationalUnit 'contoso.com/Test'";
                String[] columns = new String[] { "Name", "UserPrincipalName", "RecipientTypeDetails" };
                ps.executeCommand("EX01", uri, show, columns, creds, listener, errors, snapIn);
                for (int i = 0; i < 2; i++) ps.createTestUserMbx("EX01", uri, creds, "Test O'Brien", "test.obrien@contoso.com", "Pa$s'1", "contoso.com/Test", errors);
                ps.executeCommand("EX01", uri, show, columns, creds, listener, errors, snapIn);
                """);

            // A single row after both runs shows the second call created nothing and only reported
            // the name in use.
            Assert.Equal("row {Name=Test O'Brien, RecipientTypeDetails=UserMailbox, UserPrincipalName=test.obrien@contoso.com}\n"
                         + Failed + "The name 'Test O'Brien' is already being used. Please try another name.\n", output);
        }
    }
}
