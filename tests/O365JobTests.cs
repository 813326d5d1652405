/*
 * Checks the online entry points from Java, where every connection fails because WSMan is missing.
 * The tests assert the exact error each entry adds, that removing an absent cached session adds
 * none, and which endpoints the connection logic tries.
 */
using Xunit;

namespace Tests
{
    /// <summary>
    /// P25 through a real JVM: Exchange Online needs WSMan, which Linux lacks, so every entry ends
    /// in the connection error that it reports.
    /// </summary>
    public class O365JobTests
    {
        private const string WsmanError = "|ERROR|CONNECTION_FAILED|PowerShell|Connection|This parameter set requires WSMan, and no supported WSMan client library was found.";

        [Fact]
        public void EachEntryReportsTheConnectionErrorAndRemovingNoSessionDoesNothing()
        {
            StandIn.Start(StandIn.Org);
            string output = JavaJob.Run("""
                ps.rmvO365RunSpaceCache(creds, errors);
                System.out.println("after rmv: " + errors.getErrList().size());
                ps.executeO365Commands("Get-Mailbox", new String[] { "Name" }, creds, listener, errors);
                System.out.println("list " + ps.executeO365Command("Get-Mailbox", new String[] { "Name" }, creds, errors));
                ps.executeO365StatisticsCommand(new String[] { "alice", "oneil" }, "Get-MailboxStatistics", new String[] { "ItemCount" }, creds, listener, errors);
                ps.executeO365SyncCommand(new String[] { "alice" }, new String[] { "DeviceId" }, creds, listener, errors);
                """);

            // Each of the four failing entries adds this same line, with an extra sentence after
            // the WSMan message. executeO365Command prints an empty list instead of sending rows.
            string error = "error CONTOSO\\admin" + WsmanError + " WSMan is either not installed or unavailable for this system.\n";
            Assert.Equal("after rmv: 0\nlist []\n" + error + error + error + error, output);
        }

        [Fact]
        public void OnlyTheFirstEndpointIsTriedWhenTheErrorDoesNotNameTheTenant()
        {
            StandIn.Start(StandIn.Org);
            string output = JavaJob.Run("""
                System.setErr(System.out);
                ps.executeO365Commands("Get-Mailbox", new String[] { "Name" }, creds, listener, errors);
                """);

            // System.setErr in the body sends the attempt trace to stdout so it can be asserted.
            // Only attempt 0 appears, because the WSMan error doesn't name the tenant.
            Assert.Contains("connectRemotePowerShell attempt 0 at https://outlook.office365.com/powershell-liveid/\n", output);
            Assert.DoesNotContain("attempt 1", output);
            Assert.DoesNotContain("partner.outlook.cn", output);
            Assert.Contains("error CONTOSO\\admin" + WsmanError, output);
        }
    }
}
