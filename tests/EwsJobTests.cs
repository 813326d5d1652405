using System;
using System.Text;
using Xunit;

namespace Tests
{
    /// <summary>
    /// E1–E7 through a real JVM, EwsNativeHandler, libPowershellData.so and the EWS stand-in.
    /// </summary>
    public class EwsJobTests
    {
        private const string Org = """
            { "EwsCredentials": { "UserName": "admin", "Password": "secret", "Domain": "CONTOSO" },
              "Mailboxes": [
                { "PrimarySmtpAddress": "alice@contoso.com", "Folders": [
                    { "Name": "Inbox", "FolderPath": "/Inbox", "Items": [ { "Size": 1200, "IsRead": true }, { "Size": 800 } ] },
                    { "Name": "Projects", "FolderPath": "/Inbox/Projects", "Items": [ { "Size": 5000 } ] } ] },
                { "PrimarySmtpAddress": "bob@contoso.com", "Folders": [ { "Name": "Sent Items", "FolderPath": "/Sent Items" } ] },
                { "PrimarySmtpAddress": "room1@contoso.com", "Folders": [ { "Name": "Calendar", "FolderPath": "/Calendar", "Items": [
                    { "Subject": "Early", "Start": "2026-03-01T08:00:00", "End": "2026-03-02T10:00:00", "Organizer": "alice@contoso.com", "RequiredAttendees": [ "bob@contoso.com" ] },
                    { "Subject": "Plan", "Start": "2026-03-03T09:00:00", "End": "2026-03-03T10:30:00", "Organizer": "bob@contoso.com",
                      "RequiredAttendees": [ "alice@contoso.com" ], "OptionalAttendees": [ "carol@contoso.com" ] },
                    { "Subject": "Later", "Start": "2026-03-08T00:00:00", "End": "2026-03-08T01:00:00", "Organizer": "bob@contoso.com" } ] } ] },
                { "PrimarySmtpAddress": "room2@contoso.com", "Folders": [ { "Name": "Calendar", "FolderPath": "/Calendar", "Items": [
                    { "Subject": "Review", "Start": "2026-03-07T23:00:00", "End": "2026-03-08T02:00:00", "Organizer": "carol@contoso.com" } ] } ] } ] }
            """;

        private const string Url = "String url = \"https://EX01/EWS/Exchange.asmx\";\n";

        private static string Id(string key) => Convert.ToBase64String(Encoding.UTF8.GetBytes(key));

        [Fact]
        public void GetRoomUsageSendsTheMeetingsThatOverlapTheRangeWithTheMinutesInsideIt()
        {
            StandIn.Start(Org);
            string output = JavaJob.Run(Url + """
                System.out.println("count " + ews.getRoomUsage(new String[] { "room1@contoso.com", "room2@contoso.com" }, url, "2013", creds, listener, errors,
                    "2026-03-02 09:00:00", "2026-03-08 00:00:00", new String[] { "roomname", "subject", "starttime", "duration", "attendees", "nosuch" }));
                """);

            Assert.Equal("""
                row {attendees=bob@contoso.com;, duration=60, nosuch=, roomname=room1@contoso.com, starttime=2026-03-01 08:00:00, subject=Early}
                row {attendees=alice@contoso.com;carol@contoso.com;, duration=90, nosuch=, roomname=room1@contoso.com, starttime=2026-03-03 09:00:00, subject=Plan}
                row {attendees=, duration=60, nosuch=, roomname=room2@contoso.com, starttime=2026-03-07 23:00:00, subject=Review}
                count 3

                """, output);
        }

        [Fact]
        public void GetMailboxFolderSendsEachFolderWithItsPathAndSize()
        {
            StandIn.Start(Org);
            string output = JavaJob.Run(Url + """
                System.out.println("count " + ews.getMailboxFolder(url, "2013", creds, errors, new String[] { "alice@contoso.com", "bob@contoso.com" }, listener));
                """);

            Assert.Equal($$"""
                row {displayname=Inbox, folderpath=/Inbox, foldersize=2000, folderuniqueid={{Id("alice@contoso.com:/Inbox")}}, mailboxname=alice@contoso.com, totalcount=2}
                row {displayname=Projects, folderpath=/Inbox/Projects, foldersize=5000, folderuniqueid={{Id("alice@contoso.com:/Inbox/Projects")}}, mailboxname=alice@contoso.com, totalcount=1}
                row {displayname=Sent Items, folderpath=/Sent Items, foldersize=0, folderuniqueid={{Id("bob@contoso.com:/Sent Items")}}, mailboxname=bob@contoso.com, totalcount=0}
                count 3

                """, output);
        }

        [Fact]
        public void GetUnreadMailsReportsAnUnknownMailboxAndWrongCredentialsAndSendsTheOthers()
        {
            StandIn.Start(Org);
            string output = JavaJob.Run(Url + """
                ews.getUnreadMails(url, "2013", creds, errors, new String[] { "alice@contoso.com", "nobody@contoso.com", "bob@contoso.com" }, listener);
                creds.setProperty("password", "wrong");
                ews.getUnreadMails(url, "2013", creds, errors, new String[] { "bob@contoso.com" }, listener);
                """);

            Assert.Equal("""
                row {displayname=Inbox, mailboxname=alice@contoso.com, totalcount=2, unreadcount=1}
                row {displayname=Projects, mailboxname=alice@contoso.com, totalcount=1, unreadcount=1}
                row {displayname=Sent Items, mailboxname=bob@contoso.com, totalcount=0, unreadcount=0}
                error nobody@contoso.com|ERROR|EWS_FAILED|EWS|Mailbox|The SMTP address has no mailbox associated with it.
                error bob@contoso.com|ERROR|EWS_FAILED|EWS|Mailbox|The request failed. The remote server returned an error: (401) Unauthorized.

                """, output);
        }
    }
}
