/*
 * Drives the public-folder and per-row PowerShell calls of the Java `ps` object inside a JVM run
 * by `JavaJob.Run`, against the organisation that `StandIn.Start` loads from `Org`. Each test
 * loads the organisation, runs a Java snippet and compares the printed text. In that text,
 * listener rows start with "row", rows sent to a caller-given listener start with "source", and
 * reported failures start with "error" followed by pipe-separated fields. Rows are printed through
 * a `TreeMap`, so keys always appear in alphabetical order.
 */
using Xunit;

namespace Tests
{
    /// <summary>
    /// P9, P10, P11, P16 and P17 through a real JVM, libPowershellData.so and the Exchange stand-in.
    /// </summary>
    public class PublicFolderJobTests
    {
        /// <summary>
        /// The expected rows are derived from these folders. Sales has replicas on EX01 and EX02,
        /// East only on EX02, and Archive only on EX01. Archive has no modification time and no
        /// permissions, so it shows an empty time and adds no permission rows. The second mailbox's
        /// legacy DN contains an apostrophe, which exercises quoting.
        /// </summary>
        private const string Org = """
            {
              "Mailboxes": [
                { "Name": "Alice", "Alias": "alice", "LegacyExchangeDN": "/o=Contoso/cn=Recipients/cn=alice" },
                { "Name": "Brian O'Neil", "Alias": "oneil", "LegacyExchangeDN": "/o=Contoso/cn=Recipients/cn=o'neil" }
              ],
              "PublicFolders": [
                { "Name": "Sales", "ParentPath": "\\", "EntryID": "E1", "Replicas": ["EX01\\PFDB1", "EX02\\PFDB2"], "ItemCount": 12,
                  "TotalItemSize": "48 KB (49,152 bytes)", "LastModificationTime": "2024-05-01T09:30:00",
                  "AdministrativePermissions": [ { "User": "CONTOSO\\admin", "AccessRights": ["AllExtendedRights"], "InheritanceType": "All" } ],
                  "ClientPermissions": [ { "User": "Default", "AccessRights": ["Reviewer"] } ] },
                { "Name": "East", "ParentPath": "\\Sales", "EntryID": "E2", "Replicas": ["EX02\\PFDB2"], "ItemCount": 3,
                  "TotalItemSize": "6 KB (6,144 bytes)", "LastModificationTime": "2024-06-02T14:00:00",
                  "AdministrativePermissions": [ { "User": "CONTOSO\\carol", "AccessRights": ["ViewInformationStore"], "InheritanceType": "None", "Deny": true } ],
                  "ClientPermissions": [ { "User": "CONTOSO\\bob", "AccessRights": ["ReadItems", "CreateItems"] } ] },
                { "Name": "Archive", "ParentPath": "\\", "EntryID": "E3", "Replicas": ["EX01\\PFDB1"], "ItemCount": 0, "TotalItemSize": "0 B (0 bytes)" }
              ]
            }
            """;

        // Opens and caches the local session of EX01, which P10 (it names no snap-in) then reuses.
        private const string Open = """ps.executeCommand("EX01", uri, "Get-Mailbox -Identity alice", new String[] { "Name" }, creds, listener, errors, snapIn);""";

        /// <summary>
        /// Prints each row it receives, prefixed with "source". The row is copied into a `TreeMap`
        /// so the key order does not depend on the hash order of the row.
        /// </summary>
        private const string Source = """NativeListener source = row -> System.out.println("source " + new TreeMap<Object, Object>(row));""";

        [Fact]
        public void GetPublicFolderSizeSendsTheStatisticsOfTheServersReplicasOrReportsTheRemoteError()
        {
            StandIn.Start(Org);
            // The first call targets EX01 through the harness URI and snap-in. The second targets
            // EX02 through an explicit URI with no snap-in, and that call is expected to fail to
            // connect.
            string output = JavaJob.Run("""
                ps.getPublicFolderSize("EX01", uri, "EX01", "Get-PublicFolderStatistics -Server EX01", creds, listener, errors, snapIn, false);
                ps.getPublicFolderSize("EX02", "http://EX02/powershell?serializationLevel=Full", "EX02", "Get-PublicFolderStatistics", creds, listener, errors, null, false);
                """);

            // Only E1 and E3 appear for EX01 because East has no replica there. The time is built
            // from a `DateTime`, so the expected text uses `DateTime`'s default string form.
            // `StartsWith` is used because the message after the last pipe of the error line is
            // not fixed.
            Assert.StartsWith($"row {{EntryID=E1, ItemCount=12, LastModificationTime={new System.DateTime(2024, 5, 1, 9, 30, 0)}, Name=Sales, TotalItemSize=48 KB (49,152 bytes)}}\n"
                + "row {EntryID=E3, ItemCount=0, LastModificationTime=, Name=Archive, TotalItemSize=0 B (0 bytes)}\n"
                + "error EX02|ERROR|CONNECTION_FAILED|PowerShell|Connection|", output);
            // A failed connection must be reported only once, as CONNECTION_FAILED, and never
            // again as a command failure.
            Assert.DoesNotContain("COMMAND_FAILED", output);
        }

        [Fact]
        public void GetPublicFolderReplicasRunsGetPublicFolderForEachEntryId()
        {
            StandIn.Start(Org);
            // `Open` runs first, which is why a Get-Mailbox row precedes the replica output. Each
            // template row supplies an EntryID, and Get-PublicFolder runs once per row.
            string output = JavaJob.Run(Open + Source + """
                ArrayList<Hashtable<String, String>> rows = new ArrayList<>(List.of(new Hashtable<>(Map.of("EntryID", "E1")), new Hashtable<>(Map.of("EntryID", "E2"))));
                ps.getPublicFolderReplicas("EX01", uri, "EX01", creds, listener, errors, rows, source, "Get-PublicFolder", false);
                """);

            // Replicas are joined with ";" and every entry ends with it, so two servers give
            // "EX01\PFDB1;EX02\PFDB2;".
            Assert.Equal("row {Name=Alice}\nsource {EntryID=E1, ParentPath=\\, Replicas=EX01\\PFDB1;EX02\\PFDB2;}\n"
                + "source {EntryID=E2, ParentPath=\\Sales, Replicas=EX02\\PFDB2;}\n", output);
        }

        [Fact]
        public void ExecuteArrayCommandRunsTheCommandForEachLegacyDnQuotedSafely()
        {
            StandIn.Start(Org);
            // The apostrophe row comes first. Results must stay in template-row order, and "oneil"
            // can only be found if the DN is quoted so the apostrophe survives in the command.
            string output = JavaJob.Run(Source + """
                ArrayList<Hashtable<String, String>> rows = new ArrayList<>(List.of(new Hashtable<>(Map.of("LegacyDN", "/o=Contoso/cn=Recipients/cn=o'neil")), new Hashtable<>(Map.of("LegacyDN", "/o=Contoso/cn=Recipients/cn=alice"))));
                ps.executeArrayCommand("EX01", uri, "Get-Mailbox", new String[] { "Name", "Alias" }, creds, listener, errors, rows, source, snapIn);
                """);

            Assert.Equal("source {Alias=oneil, Name=Brian O'Neil}\nsource {Alias=alice, Name=Alice}\n", output);
        }

        [Fact]
        public void ATemplateRowWithoutTheKeyOrWithAnUnknownIdentityIsReportedAndAnEmptyListRunsNothing()
        {
            StandIn.Start(Org);
            // The first call passes an empty list and must print nothing. In the second call, row
            // 0 lacks LegacyDN, row 1 names no known object and row 2 succeeds.
            string output = JavaJob.Run(Source + """
                ps.executeArrayCommand("EX01", uri, "Get-Mailbox", new String[] { "Name" }, creds, listener, errors, new ArrayList<>(), source, snapIn);
                ArrayList<Hashtable<String, String>> rows = new ArrayList<>(List.of(new Hashtable<>(Map.of("EntryID", "E1")), new Hashtable<>(Map.of("LegacyDN", "/o=Contoso/cn=nobody")), new Hashtable<>(Map.of("LegacyDN", "/o=Contoso/cn=Recipients/cn=alice"))));
                ps.executeArrayCommand("EX01", uri, "Get-Mailbox", new String[] { "Name" }, creds, listener, errors, rows, source, snapIn);
                """);

            // Errors name the zero-based row index, or pass on the command's own message. In the
            // expected text both errors follow the single source line.
            Assert.Equal("source {Name=Alice}\n"
                + "error EX01|ERROR|COMMAND_FAILED|PowerShell|Command|Template row 0 has no LegacyDN\n"
                + "error EX01|ERROR|COMMAND_FAILED|PowerShell|Command|The operation couldn't be performed because object '/o=Contoso/cn=nobody' couldn't be found.\n", output);
        }

        [Fact]
        public void PfAdminPermissionSendsTheAdministrativePermissionsOfTheFoldersInThe2007Form()
        {
            StandIn.Start(Org);
            // Identity is ParentPath joined to Name, so "\" with Sales gives \Sales and "\Sales"
            // with East gives \Sales\East. A missing Deny prints as False.
            string output = JavaJob.Run("""
                ps.executePFAdminPermissionCommand("EX01", uri, "EX01", "2007", new String[] { "Identity", "User", "AccessRights", "InheritanceType", "Deny" }, creds, listener, errors, snapIn);
                """);

            Assert.Equal("row {AccessRights=AllExtendedRights;, Deny=False, Identity=\\Sales, InheritanceType=All, User=CONTOSO\\admin}\n"
                + "row {AccessRights=ViewInformationStore;, Deny=True, Identity=\\Sales\\East, InheritanceType=None, User=CONTOSO\\carol}\n", output);
        }

        [Fact]
        public void PfClientPermissionSendsTheClientPermissionsOfTheFolders()
        {
            StandIn.Start(Org);
            string output = JavaJob.Run("""
                ps.executePFClientPermissionCommand("EX01", uri, "EX01", "2010", new String[] { "Identity", "User", "AccessRights" }, creds, listener, errors, snapIn);
                """);

            // Each access right is followed by ";", so two rights give "ReadItems;CreateItems;".
            Assert.Equal("row {AccessRights=Reviewer;, Identity=\\Sales, User=Default}\n"
                + "row {AccessRights=ReadItems;CreateItems;, Identity=\\Sales\\East, User=CONTOSO\\bob}\n", output);
        }
    }
}
