package com.welrerel.erp.server.datacollection;

import java.util.ArrayList;
import java.util.Arrays;
import java.util.Properties;

import com.welrerel.erp.server.datacollection.Ews.EwsNativeHandler;
import com.welrerel.erp.server.datacollection.powershell.PSNativeHandler;

/**
 * Runs a few PowerShell jobs and an EWS job through libPowershellData.so, as the reporting
 * server does.
 * Arguments: [server [snap-in]], or -Dserver=... -Dsnapin=...; credentials come from
 * -DuserName, -Dpassword and -DdomainName.
 */
public class Example {
    public static void main(String[] args) {
        String server = args.length > 0 ? args[0] : System.getProperty("server", "EX01");
        String snapIn = args.length > 1 ? args[1]
                : System.getProperty("snapin", "Microsoft.Exchange.Management.PowerShell.Admin");
        String uri = "http://" + server + "/powershell?serializationLevel=Full";

        Properties credentials = new Properties();
        credentials.setProperty("userName", System.getProperty("userName", "administrator"));
        credentials.setProperty("password", System.getProperty("password", "secret"));
        credentials.setProperty("domainName", System.getProperty("domainName", "EXAMPLE"));
        NativeListener listener = row -> System.out.println("  row: " + row);
        NativeException errors = new NativeException();
        PSNativeHandler ps = new PSNativeHandler();

        System.out.println("testPowershellConnectionPS " + server);
        ps.testPowershellConnectionPS(server, uri, credentials, errors);

        System.out.println("executeCommand Get-Mailbox");
        ps.executeCommand(server, uri, "Get-Mailbox",
                new String[] { "Name", "PrimarySmtpAddress", "WhenCreated" },
                credentials, listener, errors, snapIn);

        String set = "Set-AdminAuditLogConfig -AdminAuditLogEnabled $false -LogLevel Verbose";
        System.out.println("configureUnconfigureAdminAuditLogPolicy " + set);
        System.out.println("  status: "
                + ps.configureUnconfigureAdminAuditLogPolicy(server, uri, credentials, set, errors));

        System.out.println("getAdminAuditLogPolicy Get-AdminAuditLogConfig");
        ArrayList rows = ps.getAdminAuditLogPolicy(server, uri, credentials,
                "Get-AdminAuditLogConfig",
                new String[] { "AdminAuditLogEnabled", "LogLevel", "AdminAuditLogAgeLimit" }, errors);
        System.out.println("  rows: " + rows);

        System.out.println("getMailboxFolder alice@contoso.com, o'neil@contoso.com");
        Object sent = new EwsNativeHandler().getMailboxFolder("https://" + server + "/EWS/Exchange.asmx",
                "2013", credentials, errors,
                new String[] { "alice@contoso.com", "o'neil@contoso.com" }, listener);
        System.out.println("  rows sent: " + sent);

        System.out.println("Errors reported: " + errors.getErrList().size());
        for (String[] e : errors.getErrList()) {
            System.out.println("  " + Arrays.toString(e));
        }
    }
}
