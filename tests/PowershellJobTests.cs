/*
 * Runs the on-premises entry points of PSNativeHandler from Java against StandIn.Org. Several
 * tests first call executeCommand with a snap-in, which caches the server's local session that the
 * policy and connection-test entries rely on, since those take no snap-in. Results are checked as
 * printed rows, returned values and error lines.
 */
using Xunit;

namespace Tests
{
    /// <summary>
    /// P1–P5 through a real JVM, libPowershellData.so and the Exchange stand-in.
    /// </summary>
    public class PowershellJobTests
    {
        [Fact]
        public void ExecuteCommandSendsARowOfTheColumnsForEachObject()
        {
            StandIn.Start(StandIn.Org);
            // Missing is not a property of the objects, so it comes back empty rather than being
            // dropped or reported as an error.
            string output = JavaJob.Run("""
                ps.executeCommand("EX01", uri, "Get-MailboxPermission -Identity alice", new String[] { "User", "AccessRights", "Missing" }, creds, listener, errors, snapIn);
                """);

            Assert.Equal("row {AccessRights=FullAccess;ReadPermission;, Missing=, User=CONTOSO\\bob}\n", output);
        }

        [Fact]
        public void ExecuteSyncCommandRunsTheCommandForEachQuotedDeviceId()
        {
            StandIn.Start(StandIn.Org);
            // The base command ends in a space and each quoted id is appended to it; the id
            // containing an apostrophe still resolves to alias oneil.
            string output = JavaJob.Run("""
                ps.executeSyncCommand("EX01", uri, "Get-Mailbox -Identity ", new String[] { "Alias" }, creds, listener, errors, snapIn, new String[] { "alice", "Brian O'Neil" });
                """);

            Assert.Equal("row {Alias=alice}\nrow {Alias=oneil}\n", output);
        }

        [Fact]
        public void GetAdminAuditLogPolicyReturnsTheRowsInTheCachedLocalSession()
        {
            StandIn.Start(StandIn.Org);
            // The Get-Mailbox call only caches the session. getAdminAuditLogPolicy returns an
            // ArrayList of Map rows instead of calling the listener, hence the casts, and EndsWith
            // skips the row printed first.
            string output = JavaJob.Run("""
                ps.executeCommand("EX01", uri, "Get-Mailbox", new String[] { "Name" }, creds, listener, errors, snapIn);
                Object rows = ps.getAdminAuditLogPolicy("EX01", uri, creds, "Get-AdminAuditLogConfig", new String[] { "AdminAuditLogEnabled", "LogLevel" }, errors);
                System.out.println("policy " + new TreeMap<Object, Object>((Map) ((ArrayList) rows).get(0)));
                """);

            Assert.EndsWith("policy {AdminAuditLogEnabled=True, LogLevel=None}\n", output);
        }

        [Fact]
        public void ConfigureAdminAuditLogPolicyReturnsSuccessOrTheErrorText()
        {
            StandIn.Start(StandIn.Org);
            // The valid Set- returns success and the read-back shows Verbose. The invalid LogLevel
            // returns the validation text and also adds a COMMAND_FAILED error.
            string output = JavaJob.Run("""
                ps.executeCommand("EX01", uri, "Get-Mailbox", new String[] { "Name" }, creds, listener, errors, snapIn);
                System.out.println("status " + ps.configureUnconfigureAdminAuditLogPolicy("EX01", uri, creds, "Set-AdminAuditLogConfig -AdminAuditLogEnabled $false -LogLevel Verbose", errors));
                System.out.println("policy " + ps.getAdminAuditLogPolicy("EX01", uri, creds, "Get-AdminAuditLogConfig", new String[] { "LogLevel" }, errors));
                System.out.println("status " + ps.configureUnconfigureAdminAuditLogPolicy("EX01", uri, creds, "Set-AdminAuditLogConfig -LogLevel Loud", errors));
                """);

            Assert.Contains("status success\npolicy [{LogLevel=Verbose}]\nstatus Cannot validate argument on parameter 'LogLevel'.", output);
            Assert.Contains("error EX01|ERROR|COMMAND_FAILED|PowerShell|Command|Cannot validate argument on parameter 'LogLevel'.", output);
        }

        [Fact]
        public void TestPowershellConnectionReusesTheSessionOrReportsTheRemoteError()
        {
            StandIn.Start(StandIn.Org);
            // EX01 already has a session from the first command, so testing it adds no error. EX02
            // has none and must connect remotely, which fails without WSMan.
            string output = JavaJob.Run("""
                ps.executeCommand("EX01", uri, "Get-Mailbox -Identity alice", new String[] { "Name" }, creds, listener, errors, snapIn);
                ps.testPowershellConnectionPS("EX01", uri, creds, errors);
                System.out.println("after EX01: " + errors.getErrList().size());
                ps.testPowershellConnectionPS("EX02", "http://EX02/powershell?serializationLevel=Full", creds, errors);
                """);

            Assert.Contains("row {Name=Alice}\nafter EX01: 0\nerror EX02|ERROR|CONNECTION_FAILED|PowerShell|Connection|", output);
            Assert.Contains("no supported WSMan client library was found", output);
        }

        [Fact]
        public void AnUnknownSnapInAndAFailingCommandReachNativeException()
        {
            StandIn.Start(StandIn.Org);
            // The bad snap-in fails at connection time; the unknown identity and the unterminated
            // quote fail as commands. Each is recorded and no row is sent.
            string output = JavaJob.Run("""
                ps.executeCommand("EX03", uri, "Get-Mailbox", new String[] { "Name" }, creds, listener, errors, "No.Such.SnapIn");
                ps.executeCommand("EX01", uri, "Get-MailboxPermission -Identity nobody", new String[] { "User" }, creds, listener, errors, snapIn);
                ps.executeCommand("EX01", uri, "Get-Mailbox -Identity 'alice", new String[] { "Name" }, creds, listener, errors, snapIn);
                """);

            Assert.Contains("error EX03|ERROR|CONNECTION_FAILED|PowerShell|Connection|The Windows PowerShell snap-in 'No.Such.SnapIn' is not installed", output);
            Assert.Contains("error EX01|ERROR|COMMAND_FAILED|PowerShell|Command|The operation couldn't be performed because object 'nobody' couldn't be found.", output);
            Assert.Contains("error EX01|ERROR|COMMAND_FAILED|PowerShell|Command|The string is missing the terminator: '.", output);
            Assert.DoesNotContain("row", output);
        }
    }
}
