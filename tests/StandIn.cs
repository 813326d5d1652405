using System;
using System.IO;
using Xunit;

// The stand-ins read process-wide environment variables, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Puts the stand-in modules on PSModulePath and gives each test its own organisation file.
    /// </summary>
    public static class StandIn
    {
        public const string SnapIn = "Microsoft.Exchange.Management.PowerShell.Admin";

        public static readonly string Root = FindRoot();

        public const string Org = """
            {
              "Mailboxes": [
                { "Name": "Alice", "Alias": "alice", "PrimarySmtpAddress": "alice@contoso.com", "WhenCreated": "2021-03-04T10:15:00",
                  "Permissions": [ { "User": "CONTOSO\\bob", "AccessRights": ["FullAccess", "ReadPermission"], "IsInherited": false, "Deny": false } ] },
                { "Name": "Brian O'Neil", "Alias": "oneil", "PrimarySmtpAddress": "o'neil@contoso.com", "WhenCreated": "2022-11-20T08:00:00",
                  "Permissions": [ { "User": "CONTOSO\\carol", "AccessRights": ["SendAs"], "IsInherited": true, "Deny": false } ] }
              ],
              "AdminAuditLogConfig": { "AdminAuditLogEnabled": true, "LogLevel": "None" }
            }
            """;

        static StandIn()
        {
            Environment.SetEnvironmentVariable("PSModulePath", Path.Combine(Root, "stubs", "Modules"));
        }

        /// <summary>
        /// Writes the organisation file into a new folder that also holds logs/, and returns the folder.
        /// </summary>
        public static string Start(string json)
        {
            string dir = Path.Combine(Path.GetTempPath(), "psdata-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "logs"));
            File.WriteAllText(Path.Combine(dir, "org.json"), json);
            Environment.SetEnvironmentVariable("EXCHANGE_STANDIN_DATA", Path.Combine(dir, "org.json"));
            return dir;
        }

        private static string FindRoot()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "PowershellData.sln")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            return dir;
        }
    }
}
