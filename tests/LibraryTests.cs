/*
 * Tests MailboxPerm, PowerShellUtil and Module1 directly from .NET, with no JVM. Each test gets a
 * fresh folder from StandIn.Start, passes it to the class under test, and checks the returned
 * text, the runSpace field and the log written under that folder. Failures come back as status
 * strings such as Invalid, NoPrivileges or EMSError rather than as exceptions, and the tests match
 * those strings.
 */
using System.IO;
using System.Net.Security;
using GetMailboxPerm;
using PowerShellUtilNetModule;
using Xunit;

namespace Tests
{
    /// <summary>
    /// L1 and L2: the public .NET classes, run in the local EMS runspace over the Exchange stand-in.
    /// </summary>
    public class LibraryTests
    {
        /// <summary>
        /// Reads the whole log; tests only search it with Contains, so the order of entries doesn't
        /// matter.
        /// </summary>
        private static string Log(string dir) => File.ReadAllText(Path.Combine(dir, "logs", "PowerShellLogs.txt"));

        [Fact]
        public void MailboxPermRunsTheCommandInTheLocalSnapInAndClosesIt()
        {
            string dir = StandIn.Start(StandIn.Org);
            var perm = new MailboxPerm(dir, true, StandIn.SnapIn);

            // The command pipes to fl, so the result is list text with padded labels, which is why
            // the asserts include the exact spacing.
            string text = perm.executeCommand("Get-MailboxPermission -Identity alice | fl User,AccessRights");

            Assert.Contains(@"User         : CONTOSO\bob", text);
            Assert.Contains("{FullAccess, ReadPermission}", text);
            Assert.Contains("Local Command: Get-MailboxPermission -Identity alice", Log(dir));
            perm.closeRunSpace();
            // The test requires closeRunSpace to leave the runSpace field null, not merely closed.
            Assert.Null(perm.runSpace);
        }

        [Fact]
        public void MailboxPermRemoteSessionWithoutWsmanEndsInRemoteShellFailed()
        {
            string dir = StandIn.Start(StandIn.Org);
            var perm = new MailboxPerm(dir, "ex01.contoso.com", "admin", "secret", "CONTOSO", false);

            // With no WSMan available the remote session cannot open; executeCommand answers with
            // the status Invalid and logs the WSMan message.
            Assert.Equal("Invalid", perm.executeCommand("Get-MailboxPermission -Identity alice"));
            Assert.Contains("WSMan", Log(dir));
            // The failed session leaves no runspace, so the next command tries the session again.
            Assert.Equal("Invalid", perm.executeCommand("Get-MailboxPermission -Identity alice"));
            Assert.Null(perm.runSpace);
        }

        [Fact]
        public void PowerShellUtilGetsMailboxPermissionsAndClosesTheRunspace()
        {
            string dir = StandIn.Start(StandIn.Org);
            var util = new PowerShellUtil(StandIn.SnapIn, dir);

            // executeMbxCommmand takes only an address and builds the mailbox-permission query
            // from it.
            string text = util.executeMbxCommmand("alice@contoso.com");

            Assert.Contains(@"User         : CONTOSO\bob", text);
            Assert.Contains("IsInherited  : False", text);
            util.closeRunSpace();
            Assert.Null(util.runSpace);
        }

        [Fact]
        public void ExecuteMbxCommmandKeepsAnApostropheInsideTheQuotedAddress()
        {
            string dir = StandIn.Start(StandIn.Org);
            var util = new PowerShellUtil(StandIn.SnapIn, dir);

            // An apostrophe inside the address doesn't end the quoted string, so the lookup still
            // finds the grant.
            Assert.Contains(@"CONTOSO\carol", util.executeMbxCommmand("o'neil@contoso.com"));
            // An input that closes the quote and chains a Set- command stays one literal argument;
            // LogLevel still reads None in org.json afterwards, so the Set- never ran.
            util.executeMbxCommmand("x'; Set-AdminAuditLogConfig -LogLevel Verbose; '");
            Assert.Contains("\"LogLevel\": \"None\"", File.ReadAllText(Path.Combine(dir, "org.json")));
        }

        [Fact]
        public void FailingCommandsGiveTheStatusStringsOfTheirCatchBlocks()
        {
            string dir = StandIn.Start(StandIn.Org);
            var perm = new MailboxPerm(dir, true, StandIn.SnapIn);
            var util = new PowerShellUtil(StandIn.SnapIn, dir);

            // Each input reaches a different catch path. A parse error and an unknown cmdlet give
            // Invalid. A message containing NoPrivileges, or the no-management-roles text, gives
            // NoPrivileges. Any other thrown error gives EMSError followed by detail.
            Assert.Equal("Invalid", perm.executeCommand("Get-Mailbox -Identity 'alice"));
            Assert.Equal("Invalid", util.executeCommmand("Get-NoSuchThing"));
            Assert.Equal("NoPrivileges", perm.executeCommand("throw 'NoPrivileges'"));
            Assert.Equal("NoPrivileges", util.executeCommmand("throw \"The user isn't assigned to any management roles\""));
            Assert.StartsWith("EMSError", perm.executeCommand("throw 'boom'"));
            // An unknown identity is a non-terminating error: it is only logged.
            Assert.Equal("", perm.executeCommand("Get-MailboxPermission -Identity nobody"));
            Assert.Contains("object 'nobody' couldn't be found", Log(dir));
        }

        [Fact]
        public void ASnapInThatIsNotInstalledLeavesNoRunspace()
        {
            string dir = StandIn.Start(StandIn.Org);
            var perm = new MailboxPerm(dir, true, "No.Such.SnapIn");
            var util = new PowerShellUtil("No.Such.SnapIn", dir);

            // The snap-in fails to load while the runspace is being set up, so both classes answer
            // EMSError and MailboxPerm keeps no runspace.
            Assert.StartsWith("EMSError", perm.executeCommand("Get-Mailbox"));
            Assert.StartsWith("EMSError", util.executeCommmand("Get-Mailbox"));
            Assert.Null(perm.runSpace);
            Assert.Contains("'No.Such.SnapIn' is not installed", Log(dir));
        }

        [Fact]
        public void Module1LoadsAndAcceptsOnlyACertificateWithoutPolicyErrors()
        {
            // Nulls for sender, certificate and chain are enough here; only SslPolicyErrors.None
            // is accepted.
            Assert.True(Module1.CertificateValidationCallback(null, null, null, SslPolicyErrors.None));
            Assert.False(Module1.CertificateValidationCallback(null, null, null, SslPolicyErrors.RemoteCertificateNameMismatch));
        }
    }
}
