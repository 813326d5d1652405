// Prints the permissions of two mailboxes of ../org.json through MailboxPerm (L1) and
// PowerShellUtil (L2), in the local EMS runspace of the Exchange stand-in.
using System;
using System.IO;
using GetMailboxPerm;
using PowerShellUtilNetModule;

const string snapIn = "Microsoft.Exchange.Management.PowerShell.Admin";
string logPath = Path.Combine(Path.GetTempPath(), "powershelldata-example");
Directory.CreateDirectory(Path.Combine(logPath, "logs"));

var mailboxPerm = new MailboxPerm(logPath, true, snapIn);
Console.WriteLine("MailboxPerm: alice@contoso.com");
Console.WriteLine(mailboxPerm.executeCommand("Get-MailboxPermission -Identity 'alice@contoso.com' | fl User,AccessRights,IsInherited,Deny"));
mailboxPerm.closeRunSpace();

var powerShellUtil = new PowerShellUtil(snapIn, logPath);
Console.WriteLine("PowerShellUtil: o'neil@contoso.com");
Console.WriteLine(powerShellUtil.executeMbxCommmand("o'neil@contoso.com"));
powerShellUtil.closeRunSpace();
Console.WriteLine("Log: " + Path.Combine(logPath, "logs", "PowerShellLogs.txt"));
