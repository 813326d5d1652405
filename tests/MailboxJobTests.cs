/*
 * Drives the mailbox data jobs from Java against the organization in Org, which has two user
 * mailboxes with permissions, statistics, inbox rules and calendar folders, plus two rooms. Each
 * test starts StandIn with Org, runs a Java snippet through JavaJob, and compares the exact
 * printed output. That comparison relies on sorted column order and on errors printing after all
 * rows. The second mailbox's name and address contain an apostrophe, which exercises quoting on
 * every path.
 */
using System;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The mailbox data jobs P12–P15, P21, P22 and P24 through a real JVM and the Exchange stand-in.
    /// </summary>
    public class MailboxJobTests
    {
        /// <summary>
        /// Each room has different CalendarProcessing and CalendarSettings windows (180 vs 90, 30
        /// vs 60), so the output shows which source was read. Forwarding targets cover ForwardTo,
        /// RedirectTo and ForwardAsAttachmentTo, and the rules named Tidy forward nowhere.
        /// </summary>
        private const string Org = """
            { "Mailboxes": [
                { "Name": "Alice", "Alias": "alice", "PrimarySmtpAddress": "alice@contoso.com", "WhenCreated": "2021-03-04T10:15:00",
                  "Permissions": [ { "User": "CONTOSO\\bob", "AccessRights": ["FullAccess"] } ],
                  "Statistics": { "ItemCount": 120 }, "ArchiveStatistics": { "ItemCount": 40 },
                  "InboxRules": [ { "Name": "To Bob", "ForwardTo": ["bob@contoso.com"] }, { "Name": "Tidy" } ],
                  "Folders": [ { "Name": "Calendar", "FolderPath": "/Calendar", "Permissions": [ { "User": "Default", "AccessRights": ["AvailabilityOnly"] } ] } ] },
                { "Name": "Brian O'Neil", "Alias": "oneil", "PrimarySmtpAddress": "o'neil@contoso.com", "WhenCreated": "2022-11-20T08:00:00",
                  "Permissions": [ { "User": "CONTOSO\\carol", "AccessRights": ["SendAs"] } ],
                  "Statistics": { "ItemCount": 7 }, "ArchiveStatistics": { "ItemCount": 2 },
                  "InboxRules": [ { "Name": "Away", "RedirectTo": ["carol@contoso.com"], "ForwardAsAttachmentTo": ["dave@contoso.com"] } ],
                  "Folders": [ { "Name": "Calendar", "FolderPath": "/Calendar", "Permissions": [ { "User": "Alice", "AccessRights": ["Editor"] } ] } ] },
                { "Name": "Room 1", "Alias": "room1", "InboxRules": [ { "Name": "Tidy" } ],
                  "CalendarProcessing": { "BookingWindowInDays": 180 }, "CalendarSettings": { "BookingWindowInDays": 90 } },
                { "Name": "Room 2", "Alias": "room2", "CalendarProcessing": { "BookingWindowInDays": 30 }, "CalendarSettings": { "BookingWindowInDays": 60 } } ] }
            """;

        /// <summary>
        /// Starts StandIn with this class's Org rather than StandIn.Org; the returned folder isn't
        /// needed.
        /// </summary>
        private static string Run(string body)
        {
            StandIn.Start(Org);
            return JavaJob.Run(body);
        }

        [Fact]
        public void ExecuteArchiveCommandJoinsTheArchiveStatisticsWithTheMailboxColumns()
        {
            // An identity may be an alias or a display name. Each row pairs the archive item count
            // with that mailbox's PrimarySmtpAddress.
            string output = Run("""
                ps.executeArchiveCommand("EX01", uri, new String[] { "alice", "Brian O'Neil" }, new String[] { "ItemCount" }, new String[] { "PrimarySmtpAddress" }, creds, listener, errors, snapIn, false);
                """);

            // 40 and 2 come from ArchiveStatistics, not from Statistics (120 and 7).
            Assert.Equal("row {ItemCount=40, PrimarySmtpAddress=alice@contoso.com}\nrow {ItemCount=2, PrimarySmtpAddress=o'neil@contoso.com}\n", output);
        }

        [Fact]
        public void GetRoomDetailsUsesTheCalendarSettingsOfExchange2007AndTheCalendarProcessingAfterIt()
        {
            // The same rooms run under two version strings. Exchange2007_SP1 reads
            // CalendarSettings, giving 90 and 60; Exchange2013 reads CalendarProcessing, giving
            // 180 and 30.
            string output = Run("""
                String[] rooms = { "room1", "room2" };
                String[] columns = { "Identity", "BookingWindowInDays" };
                ps.getRoomDetails(rooms, "EX01", uri, "EX01", "Exchange2007_SP1", creds, listener, errors, columns, snapIn);
                ps.getRoomDetails(rooms, "EX01", uri, "EX01", "Exchange2013", creds, listener, errors, columns, snapIn);
                """);

            Assert.Equal("row {BookingWindowInDays=90, Identity=Room 1}\nrow {BookingWindowInDays=60, Identity=Room 2}\n"
                         + "row {BookingWindowInDays=180, Identity=Room 1}\nrow {BookingWindowInDays=30, Identity=Room 2}\n", output);
        }

        [Fact]
        public void ExecuteStatisticsCommandReportsAnUnknownMailboxAndSendsTheOthersRows()
        {
            // nobody sits between two valid mailboxes. Its failure is collected in errors and the
            // loop carries on to oneil, so both other rows still arrive.
            string output = Run("""
                ps.executeStatisticsCommand("EX01", uri, new String[] { "alice", "nobody", "oneil" }, new String[] { "Identity", "ItemCount" }, creds, listener, errors, snapIn, false);
                """);

            // The error line comes last because the template prints errors after BODY, not because
            // it was raised last.
            Assert.Equal("row {Identity=Alice, ItemCount=120}\nrow {Identity=Brian O'Neil, ItemCount=7}\n"
                         + "error EX01|ERROR|COMMAND_FAILED|PowerShell|Command|The operation couldn't be performed because object 'nobody' couldn't be found.\n", output);
        }

        [Fact]
        public void ExecuteCreationCommandSendsWhenEachMailboxWasCreated()
        {
            string output = Run("""
                ps.executeCreationCommand("EX01", uri, new String[] { "alice", "oneil" }, new String[] { "Name", "WhenCreated" }, creds, listener, errors, snapIn, false);
                """);

            // The expected values use .NET DateTime.ToString under the current culture, so the row
            // must carry WhenCreated as text formatted the same way.
            Assert.Equal($"row {{Name=Alice, WhenCreated={new DateTime(2021, 3, 4, 10, 15, 0)}}}\nrow {{Name=Brian O'Neil, WhenCreated={new DateTime(2022, 11, 20, 8, 0, 0)}}}\n", output);
        }

        [Fact]
        public void GetInboxRulesSendsAndCountsTheForwardingRulesOnly()
        {
            // getInboxRules returns a count, which the body prints. The two user mailboxes have
            // one forwarding rule each, so the count is 2. room1's only rule forwards nowhere, so
            // it sends no row and the count is 0.
            string output = Run("""
                String[] columns = { "MailboxOwnerId", "ForwardTo", "ForwardAsAttachmentTo", "RedirectTo" };
                System.out.println("count " + ps.getInboxRules(new String[] { "alice", "oneil" }, "EX01", uri, columns, creds, listener, errors, snapIn));
                System.out.println("count " + ps.getInboxRules(new String[] { "room1" }, "EX01", uri, columns, creds, listener, errors, snapIn));
                """);

            // Multi-valued columns put ';' after each value and are empty when there are none, so
            // a single forward target ends in one ';'.
            Assert.Equal("row {ForwardAsAttachmentTo=, ForwardTo=bob@contoso.com;, MailboxOwnerId=Alice, RedirectTo=}\n"
                         + "row {ForwardAsAttachmentTo=dave@contoso.com;, ForwardTo=, MailboxOwnerId=Brian O'Neil, RedirectTo=carol@contoso.com;}\n"
                         + "count 2\ncount 0\n", output);
        }

        [Fact]
        public void GetMailboxPermissionRowsCarryTheMailboxId()
        {
            // The Long array runs parallel to the addresses: the rows of entry i get mailboxId set
            // to the i-th id, 7 for the first mailbox and 8 for the second.
            string output = Run("""
                ps.getMailboxPermission("EX01", uri, new String[] { "alice@contoso.com", "o'neil@contoso.com" }, new Long[] { 7L, 8L }, creds, listener, errors, new String[] { "User", "AccessRights" }, snapIn, false);
                """);

            Assert.Equal("row {AccessRights=FullAccess;, User=CONTOSO\\bob, mailboxId=7}\nrow {AccessRights=SendAs;, User=CONTOSO\\carol, mailboxId=8}\n", output);
        }

        [Fact]
        public void ExecuteMailboxFolderPermissionCommandSendsThePermissionsOfEachMailboxFolder()
        {
            // Each folder name is combined with each mailbox, giving the Identity values
            // Alice:\Calendar and Brian O'Neil:\Calendar.
            string output = Run("""
                ps.executeMailboxFolderPermissionCommand("EX01", uri, "EX01", "Exchange2013", new String[] { "Identity", "User", "AccessRights" }, new String[] { "alice", "oneil" }, new String[] { "Calendar" }, creds, listener, errors, snapIn);
                """);

            Assert.Equal("row {AccessRights=AvailabilityOnly;, Identity=Alice:\\Calendar, User=Default}\nrow {AccessRights=Editor;, Identity=Brian O'Neil:\\Calendar, User=Alice}\n", output);
        }
    }
}
