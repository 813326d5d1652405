using System;
using System.IO;
using System.Text;
using Xunit;

namespace Tests
{
    /// <summary>
    /// E1–E7 through a real JVM, EwsNativeHandler, libPowershellData.so and the EWS stand-in.
    /// </summary>
    public class EwsJobTests
    {
        /// <summary>
        /// Item Size values feed the folder sizes, items without IsRead count as unread, and the
        /// room meetings sit on, across and just past the edges of the usage range.
        /// </summary>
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

        /// <summary>
        /// Encodes the UTF-8 bytes of a key in the form mailbox:folderpath, which is the form the
        /// expected folder and item ids take.
        /// </summary>
        private static string Id(string key) => Convert.ToBase64String(Encoding.UTF8.GetBytes(key));

        [Fact]
        public void GetRoomUsageSendsTheMeetingsThatOverlapTheRangeWithTheMinutesInsideIt()
        {
            StandIn.Start(Org);
            // Early ends an hour after the range starts and Review starts an hour before it ends,
            // so both count 60 minutes; Plan lies wholly inside and counts all 90; Later starts
            // exactly at the range end and is left out. starttime stays the meeting's own start,
            // attendees lists required then optional attendees each followed by ';', and the
            // unknown column nosuch is sent empty.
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
            // foldersize sums the item Size values, so Inbox is 1200 + 800 = 2000 with totalcount
            // 2, Sent Items has no items and shows 0 for both, and a subfolder such as Projects
            // gets a row of its own.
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
            // The unknown mailbox yields an error line and bob is still processed, though the
            // expected output lists that error after bob's row. After the password change, bob
            // gets a 401 error instead of rows. The Inbox's second item has no IsRead, so
            // unreadcount is 1 of 2.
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

        /// <summary>
        /// Lunch matches the searches only through its body, Budget old falls before the search
        /// range, the reply shares its message ids across both mailboxes, and each public folder is
        /// addressed by its EntryID.
        /// </summary>
        private const string Mail = """
            { "Mailboxes": [
                { "PrimarySmtpAddress": "alice@contoso.com", "Folders": [
                    { "Name": "Inbox", "FolderPath": "/Inbox", "Items": [
                      { "Subject": "Budget", "From": "bob@contoso.com", "To": [ "alice@contoso.com", "carol@contoso.com" ], "DateTimeReceived": "2026-03-02T10:00:00",
                        "Size": 5000, "InternetMessageId": "<b1>", "Attachments": [ { "Name": "budget.xlsx", "Size": 4096 }, { "Name": "logo.png", "Size": 512 } ] },
                      { "Subject": "Lunch", "Body": "See the budget", "DateTimeReceived": "2026-03-03T12:00:00", "Size": 900 },
                      { "Subject": "Budget old", "DateTimeReceived": "2026-02-01T09:00:00", "Size": 700 },
                      { "Subject": "Hello", "DateTimeReceived": "2026-03-04T08:00:00", "Size": 300, "Attachments": [ { "Name": "notes.txt", "Size": 100 } ] } ] },
                    { "Name": "Sent Items", "FolderPath": "/Sent Items", "Items": [
                      { "Subject": "Re: Budget", "From": "alice@contoso.com", "To": [ "bob@contoso.com" ], "DateTimeSent": "2026-03-02T11:00:00", "InternetMessageId": "<a1>", "InReplyTo": "<b1>" } ] } ] },
                { "PrimarySmtpAddress": "bob@contoso.com", "Folders": [ { "Name": "Inbox", "FolderPath": "/Inbox", "Items": [
                      { "Subject": "Re: Budget", "From": "alice@contoso.com", "To": [ "bob@contoso.com" ], "DateTimeReceived": "2026-03-02T11:00:05", "DateTimeSent": "2026-03-02T11:00:00",
                        "InternetMessageId": "<a1>", "InReplyTo": "<b1>", "ReceivedBy": "bob@contoso.com" } ] } ] } ],
              "PublicFolders": [
                { "Name": "News", "EntryID": "00AA", "Items": [ { "Subject": "Budget freeze", "DateTimeReceived": "2026-03-05T09:00:00" }, { "Subject": "Party", "DateTimeReceived": "2026-03-05T10:00:00" } ] },
                { "Name": "Plans", "EntryID": "00BB", "Items": [ { "Subject": "Budget Q2", "DateTimeReceived": "2026-03-06T09:00:00", "Size": 10 } ] } ] }
            """;

        private const string Range = "\"2026-03-01 00:00:00\", \"2026-03-31 00:00:00\"";

        /// <summary>Runs the body and returns what it printed, then the file it wrote, tabs shown as →.</summary>
        private static string Content(string body)
        {
            string file = Path.Combine(StandIn.Start(Mail), "out.txt");
            // FILE and RANGE are plain text placeholders in the Java body; FILE is wrapped in
            // quotes so that it becomes a Java string literal.
            string output = JavaJob.Run(Url + body.Replace("FILE", "\"" + file + "\"").Replace("RANGE", Range));
            // Turning tabs into → makes the separators of tab-separated lines visible in the
            // expected text; the '|**|' separator passes through unchanged.
            return output + File.ReadAllText(file).Replace("\t", "→");
        }

        /// <summary>
        /// n is the item's zero-based position in the mailbox's Inbox: alice's Budget is 0 and
        /// Lunch is 1, and bob's reply is 0.
        /// </summary>
        private static string Inbox(string mailbox, int n) => Id(mailbox + "@contoso.com:/Inbox#" + n);

        [Fact]
        public void SearchMailboxWritesTheItemsInTheRangeThatMatchTheSubjectOrBodyAndReportsAnUnknownMailbox()
        {
            // The returned array holds one count per mailbox in input order, and nobody gets 0
            // plus an error line. Budget and bob's reply match by subject and Lunch by its body,
            // while Budget old is outside RANGE and Sent Items is not in the folder list.
            string output = Content("""
                System.out.println(ews.searchMailbox(url, "2013", creds, errors, new String[] { "alice@contoso.com", "nobody@contoso.com", "bob@contoso.com" }, new Long[] { 11L, 12L, 13L },
                    "budget", "see the", null, null, 0, new String[] { "Inbox" }, RANGE, FILE, false));
                """);

            // Each line holds the item id, the Long at the mailbox's index (bob gets 13, not 12),
            // the folder, the message id, the subject, the sender, recipients each followed by
            // ';', the item class, the size (0 when absent) and the received time.
            Assert.Equal($$"""
                [2, 0, 1]
                error nobody@contoso.com|ERROR|EWS_FAILED|EWS|Mailbox|The SMTP address has no mailbox associated with it.
                {{Inbox("alice", 0)}}→11→Inbox→<b1>→Budget→bob@contoso.com→alice@contoso.com;carol@contoso.com;→IPM.Note→5000→2026-03-02 10:00:00
                {{Inbox("alice", 1)}}→11→Inbox→→Lunch→→→IPM.Note→900→2026-03-03 12:00:00
                {{Inbox("bob", 0)}}→13→Inbox→<a1>→Re: Budget→alice@contoso.com→bob@contoso.com;→IPM.Note→0→2026-03-02 11:00:05

                """, output);
        }

        [Fact]
        public void AnAttachmentConditionAddsAColumnForEachMatchingAttachmentAndMsSqlLinesUseItsSeparator()
        {
            // Budget gets one name, extension and size triple for budget.xlsx, and Lunch, matched
            // by subject, gets three empty columns. Hello, whose notes.txt matches a name but has
            // size 100, gives no line. The final true switches the separator to '|**|'.
            string output = Content("""
                System.out.println(ews.searchMailbox(url, "2013", creds, errors, new String[] { "alice@contoso.com" }, new Long[] { 11L },
                    "lunch", null, "budget,notes", ">", 1, null, RANGE, FILE, true));
                """);

            Assert.Equal($$"""
                [2]
                {{Inbox("alice", 0)}}|**|11|**|Inbox|**|<b1>|**|Budget|**|bob@contoso.com|**|alice@contoso.com;carol@contoso.com;|**|IPM.Note|**|5000|**|2026-03-02 10:00:00|**|budget.xlsx|**|xlsx|**|4096
                {{Inbox("alice", 1)}}|**|11|**|Inbox|**||**|Lunch|**||**||**|IPM.Note|**|900|**|2026-03-03 12:00:00|**||**||**|

                """, output);
        }

        [Fact]
        public void SearchPublicFolderWritesTheMatchingItemsOfEachFolderWithItsId()
        {
            // Public folder ids put nothing before the colon and the EntryID after it; each folder
            // gets its own count and Long, Party matches nothing, and the lines have no folder
            // column, so the message id follows the Long directly.
            string output = Content("""
                System.out.println(ews.searchPublicFolder(url, "2013", creds, errors, new String[] { "00AA", "00BB" }, new Long[] { 21L, 22L },
                    "budget", null, null, null, 0, RANGE, FILE, false));
                """);

            Assert.Equal($$"""
                [1, 1]
                {{Id(":00AA#0")}}→21→→Budget freeze→→→IPM.Note→0→2026-03-05 09:00:00
                {{Id(":00BB#0")}}→22→→Budget Q2→→→IPM.Note→10→2026-03-06 09:00:00

                """, output);
        }

        [Fact]
        public void GetAgeOfMessageWithoutDatesWritesTheColumnsOfEveryItemOfTheFolders()
        {
            // With both dates null, every Inbox item is written, Budget old included, giving 4 and
            // 1, in the three requested columns. The expected age is computed at run time: whole
            // days from the received time to now, truncated by the int cast.
            string output = Content("""
                System.out.println(ews.getAgeOfMessage(url, "2013", creds, errors, new String[] { "alice@contoso.com", "bob@contoso.com" }, new Long[] { 11L, 12L },
                    new String[] { "Inbox" }, null, null, FILE, true, "MessageAge", new String[] { "mailboxId", "subject", "ageofmessage" }));
                """);
            Func<string, int> age = received => (int)(DateTime.Now - DateTime.Parse(received)).TotalDays;

            Assert.Equal($$"""
                [4, 1]
                11|**|Budget|**|{{age("2026-03-02 10:00")}}
                11|**|Lunch|**|{{age("2026-03-03 12:00")}}
                11|**|Budget old|**|{{age("2026-02-01 09:00")}}
                11|**|Hello|**|{{age("2026-03-04 08:00")}}
                12|**|Re: Budget|**|{{age("2026-03-02 11:00:05")}}

                """, output);
        }

        [Fact]
        public void GetMailRespTimeWritesTheResponseTimeColumnsOfAllMailInTheRange()
        {
            // alice's Sent Items reply is included and Budget old is outside the range, giving 4
            // and 1. The first time column is the received time, falling back to the sent time,
            // and the second is the reverse: bob's copy shows 11:00:05 then 11:00:00, while items
            // with only one time repeat it. ReceivedBy, last, is set only on bob's copy.
            string output = Content("""
                System.out.println(ews.getMailRespTime(url, "2013", creds, errors, new String[] { "alice@contoso.com", "bob@contoso.com" }, new Long[] { 11L, 12L }, RANGE, FILE, false));
                """);

            Assert.Equal("""
                [4, 1]
                bob@contoso.com→alice@contoso.com;carol@contoso.com;→Budget→<b1>→→2026-03-02 10:00:00→2026-03-02 10:00:00→11→
                →→Lunch→→→2026-03-03 12:00:00→2026-03-03 12:00:00→11→
                →→Hello→→→2026-03-04 08:00:00→2026-03-04 08:00:00→11→
                alice@contoso.com→bob@contoso.com;→Re: Budget→<a1>→<b1>→2026-03-02 11:00:00→2026-03-02 11:00:00→11→
                alice@contoso.com→bob@contoso.com;→Re: Budget→<a1>→<b1>→2026-03-02 11:00:05→2026-03-02 11:00:00→12→bob@contoso.com

                """, output);
        }
    }
}
