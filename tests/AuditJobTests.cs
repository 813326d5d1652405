using Xunit;

namespace Tests
{
    /// <summary>
    /// P6–P8 (audit log searches and the monitoring command) through a real JVM. Each job runs in
    /// EX01's local EMS session, which a P1 call caches first.
    /// </summary>
    public class AuditJobTests
    {
        /// <summary>
        /// The audit dates put some records inside each test's range and some outside it, Carol has
        /// no AuditLog, and only x1 has a CmdletParameters array, which the admin test expects to
        /// be joined with ';'.
        /// </summary>
        private const string Org = """
            { "Mailboxes": [
                { "Name": "Alice", "Alias": "alice", "UserPrincipalName": "alice@contoso.com", "AuditLog": [
                  { "Identity": "a1", "LastAccessed": "2026-01-05T10:00:00", "Operation": "HardDelete" },
                  { "Identity": "a2", "LastAccessed": "2026-02-05T10:00:00", "Operation": "SendAs" },
                  { "Identity": "a3", "LastAccessed": "2026-01-20T10:00:00", "Operation": "Move" } ] },
                { "Name": "Bob", "Alias": "bob", "UserPrincipalName": "bob@contoso.com", "AuditLog": [
                  { "Identity": "b1", "LastAccessed": "2026-02-10T08:00:00", "Operation": "SoftDelete" },
                  { "Identity": "b2", "LastAccessed": "2026-01-10T08:00:00", "Operation": "Create" } ] },
                { "Name": "Carol", "Alias": "carol", "UserPrincipalName": "carol@contoso.com" } ],
              "AdminAuditLogs": [
                { "Identity": "x1", "RunDate": "2026-01-03T09:00:00", "CmdletName": "Set-Mailbox", "CmdletParameters": ["Identity", "Name"], "Caller": "admin" },
                { "Identity": "x2", "RunDate": "2026-03-03T09:00:00", "CmdletName": "New-Mailbox", "Caller": "admin" },
                { "Identity": "x3", "RunDate": "2026-01-04T09:00:00", "CmdletName": "Remove-Mailbox", "Caller": "admin" } ],
              "Databases": [
                { "Name": "DB01", "Server": "EX01", "Mounted": true, "DatabaseSize": "12 GB" },
                { "Name": "DB02", "Server": "EX01", "Mounted": false, "DatabaseSize": "3 GB" } ] }
            """;

        /// <summary>
        /// Its Get-Mailbox for carol yields the single row {Name=Carol}, which is why every
        /// expected output that uses this prefix begins with that row.
        /// </summary>
        private const string Cache = """
            ps.executeCommand("EX01", uri, "Get-Mailbox -Identity carol", new String[] { "Name" }, creds, listener, errors, snapIn);
            """;

        /// <summary>
        /// With $$, only doubled braces interpolate, so the single braces of the Java array
        /// initialisers stay literal; mailboxes is a list of Java string literals used both with
        /// the domain appended as UPNs and as the mailbox list, and oldIds names identities the
        /// search must leave out.
        /// </summary>
        private static string Search(string server, string oldIds, string mailboxes, string starts, string ends) => $$"""
            ArrayList upns = new ArrayList();
            for (String m : new String[] { {{mailboxes}} }) upns.add(m + "@contoso.com");
            System.out.println("count " + ps.executeSearchMailboxLogs("{{server}}", uri, creds, new String[] { {{oldIds}} }, new String[] { "Identity", "Operation" },
                upns, errors, listener, new ArrayList(List.of({{mailboxes}})), new ArrayList(List.of({{starts}})), new ArrayList(List.of({{ends}})), "Search-MailboxAuditLog -ShowDetails"));
            """;

        [Fact]
        public void SearchMailboxLogsDeliversTheRecordsInEachMailboxsRangeWithItsUpn()
        {
            StandIn.Start(Org);
            // alice's range keeps a1 and a3 but not a2, and bob's keeps b1 but not b2, so the
            // count is 3; each row carries its mailbox's UPN as MailboxUPN, and a3, the later
            // record, is expected before a1.
            string output = JavaJob.Run(Cache + Search("EX01", "", "\"alice\", \"bob\"",
                "\"2026-01-01\", \"2026-02-01\"", "\"2026-01-31\", \"2026-02-28\""));

            Assert.Equal("row {Name=Carol}\n"
                + "row {Identity=a3, MailboxUPN=alice@contoso.com, Operation=Move}\n"
                + "row {Identity=a1, MailboxUPN=alice@contoso.com, Operation=HardDelete}\n"
                + "row {Identity=b1, MailboxUPN=bob@contoso.com, Operation=SoftDelete}\ncount 3\n", output);
        }

        [Fact]
        public void OldIdentitiesAreSkippedAndAMailboxWithoutRecordsDeliversNothing()
        {
            StandIn.Start(Org);
            // carol has no audit records and adds no row; alice's range keeps a1 and a3, and a3 is
            // skipped as an old identity, which leaves a count of 1.
            string output = JavaJob.Run(Cache + Search("EX01", "\"a3\"", "\"carol\", \"alice\"",
                "\"2026-01-01\", \"2026-01-01\"", "\"2026-12-31\", \"2026-01-31\""));

            Assert.Equal("row {Name=Carol}\nrow {Identity=a1, MailboxUPN=alice@contoso.com, Operation=HardDelete}\ncount 1\n", output);
        }

        [Fact]
        public void SearchAdminAuditLogsSendsTheSelectedRecordsInRange()
        {
            StandIn.Start(Org);
            // The dates in the command keep x1 and x3 and drop x2, and x3 is an old identity.
            // Caller is selected but absent from the second column list, and it comes out empty
            // although the record has a caller.
            string output = JavaJob.Run(Cache + """
                System.out.println("count " + ps.executeSearchAdminAuditLogs("EX01", uri, creds, "Search-AdminAuditLog -StartDate '2026-01-01' -EndDate '2026-01-31'",
                    new String[] { "x3" }, new String[] { "Identity", "CmdletName", "CmdletParameters", "Caller" }, new String[] { "Identity", "CmdletName", "CmdletParameters" }, errors, listener));
                """);

            Assert.Equal("row {Name=Carol}\nrow {Caller=, CmdletName=Set-Mailbox, CmdletParameters=Identity;Name;, Identity=x1}\ncount 1\n", output);
        }

        [Fact]
        public void MonitorCommandSendsRowsToTheListenerAndTheListWithoutLoggingTheCommand()
        {
            StandIn.Start(Org);
            // setErr sends log lines into the captured output, so the test can see that the start
            // message is logged while the command text is not.
            string output = JavaJob.Run(Cache + """
                System.setErr(System.out);
                ArrayList list = new ArrayList();
                Object count = ps.executeMonitorCommandNative("EX01", uri, creds, "Get-MailboxDatabase -Status", new String[] { "Name", "Mounted", "DatabaseSize" }, list, errors, listener);
                System.out.println("count " + count + " list " + list);
                """);

            // Listener rows show columns sorted by name, while the list keeps the requested column
            // order; both render the Mounted flags as True and False.
            Assert.Contains("row {DatabaseSize=12 GB, Mounted=True, Name=DB01}\nrow {DatabaseSize=3 GB, Mounted=False, Name=DB02}\n", output);
            Assert.Contains("count 2 list [{Name=DB01, Mounted=True, DatabaseSize=12 GB}, {Name=DB02, Mounted=False, DatabaseSize=3 GB}]\n", output);
            Assert.DoesNotContain("Get-MailboxDatabase", output);
            Assert.Contains("Powershell::executeMonitorCommand starts", output);
        }

        [Fact]
        public void WithoutACachedLocalSessionTheRemoteMembersRunAndReportTheConnectionError()
        {
            StandIn.Start(Org);
            // There is no Cache prefix, and the server is not EX01, so each of the three members
            // takes its remote path, reports one connection error and returns 0.
            string output = JavaJob.Run("System.setErr(System.out);\n" + Search("EX02", "", "\"alice\"", "\"2026-01-01\"", "\"2026-12-31\"") + """
                System.out.println("count " + ps.executeSearchAdminAuditLogs("EX02", uri, creds, "Search-AdminAuditLog", new String[0], new String[] { "Identity" }, new String[0], errors, listener));
                System.out.println("count " + ps.executeMonitorCommandNative("EX02", uri, creds, "Get-MailboxDatabase", new String[] { "Name" }, new ArrayList(), errors, listener));
                """);

            Assert.Contains("Powershell::execAdminAuditSearchCmdAsync starts", output);
            Assert.Contains("Powershell::executeMonitorCommandAsync starts", output);
            // Split does not overlap matches, so the count reaches three only if another line,
            // such as an error or log line, separates each count line and gives it its own leading
            // newline.
            Assert.Equal(3, output.Split("\ncount 0\n").Length - 1);
            Assert.Equal(3, output.Split("error EX02|ERROR|CONNECTION_FAILED|PowerShell|Connection|").Length - 1);
            Assert.DoesNotContain("row", output);
        }
    }
}
