using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net;

namespace PowershellData
{
    // Declarations of the job members that later work fills; each throws until then.
    public unsafe partial class Powershell
    {
        public void setOldIdentities(_jobjectArray* oldIdentities) { throw new NotImplementedException(); }
        public _jobject* executeSearchCmdAsync(CmdletDetails cmdLetDetails, _jobject* mbxNames, _jobject* startDates, _jobject* endDates, int index) { throw new NotImplementedException(); }
        private void outputCollection_MailboxAuditDataAdded(object sender, DataAddedEventArgs e) { throw new NotImplementedException(); }
        public void ExecuteCmdletAsync(CmdletDetails cmdLetDetails) { throw new NotImplementedException(); }
        public void getPublicFolderSize(CmdletDetails cmdLetDetails) { throw new NotImplementedException(); }
        public void executeCmdLets(CmdletDetails cmdLetDetails, _jobject* templateValues, _jobject* sourceListener, int index) { throw new NotImplementedException(); }
        public void executeArchiveCommand(_jobjectArray* mbxDNArray, _jobjectArray* columns, _jobjectArray* pipelineColumns, _jobject* nativeListener) { throw new NotImplementedException(); }
        public void getRoomDetails(_jobjectArray* jmbxarray, _jstring* serverParam, _jstring* serverVersion, _jobject* nativeListener, _jobjectArray* jcolumns) { throw new NotImplementedException(); }
        public void executeStatisticsCommand(_jstring* serverName, _jobjectArray* jmbxarray, _jobjectArray* jcolumns, _jobject* nativeListener) { throw new NotImplementedException(); }
        public void executeCreationCommand(_jstring* serverName, _jobjectArray* jmbxarray, _jobjectArray* jcolumns, _jobject* nativeListener) { throw new NotImplementedException(); }
        public _jobject* execAdminAuditSearchCmdAsync(CmdletDetails cmdLetDetails) { throw new NotImplementedException(); }
        public _jobject* execAdminAuditSearchCmdEms(CmdletDetails cmdLetDetails) { throw new NotImplementedException(); }
        public _jobject* executeMonitorCommandAsync() { throw new NotImplementedException(); }
        public _jobject* executeMonitorCommand() { throw new NotImplementedException(); }
        public void GetPFAdminPermission(_jstring* serverName, _jstring* serverVersion, _jobjectArray* jcolumns, _jobject* nativeListener) { throw new NotImplementedException(); }
        public void GetPFClientPermission(_jstring* serverName, _jstring* serverVersion, _jobjectArray* jcolumns, _jobject* nativeListener) { throw new NotImplementedException(); }

        /// <summary>
        /// Gives domain\user read access (Reviewer) to each mailbox's Calendar folder. A mailbox
        /// that fails is reported and the others still run.
        /// </summary>
        public void setCalendarpermission(_jstring* domain, _jstring* user, _jobjectArray* jmbxarray)
        {
            Log(2, "Powershell::setCalendarpermission starts");
            try
            {
                String account = EscapeString(ConvertJStringToCSString(domain) + "\\" + ConvertJStringToCSString(user), "'");
                foreach (String mailbox in convertJsObjArrayToList(jmbxarray))
                {
                    runCommand("Add-MailboxFolderPermission -Identity '" + EscapeString(mailbox, "'") + ":\\Calendar' -User '" + account + "' -AccessRights Reviewer", "setCalendarpermission");
                }
            }
            catch (Exception e)
            {
                Log(2, "Powershell::setCalendarpermission exception: " + e.Message);
                FillError(ServerName, "ERROR", "COMMAND_FAILED", "PowerShell", "Command", e.Message);
            }
            Log(2, "Powershell::setCalendarpermission ends");
        }

        /// <summary>
        /// Gives domain\user Receive-As on every mailbox database of each server, and FullAccess
        /// on each mailbox, so that the mailbox jobs can open the mailboxes. A server or mailbox
        /// that fails is reported and the others still run.
        /// </summary>
        public void setMbxPermission(_jstring* domain, _jstring* user, _jobjectArray* jserverArray, _jobjectArray* jmbxArray)
        {
            Log(2, "Powershell::setMbxPermission starts");
            try
            {
                String account = EscapeString(ConvertJStringToCSString(domain) + "\\" + ConvertJStringToCSString(user), "'");
                foreach (String server in convertJsObjArrayToList(jserverArray))
                {
                    runCommand("Get-MailboxDatabase -Server '" + EscapeString(server, "'") + "' | Add-ADPermission -User '" + account + "' -ExtendedRights Receive-As", "setMbxPermission");
                }
                foreach (String mailbox in convertJsObjArrayToList(jmbxArray))
                {
                    runCommand("Add-MailboxPermission -Identity '" + EscapeString(mailbox, "'") + "' -User '" + account + "' -AccessRights FullAccess", "setMbxPermission");
                }
            }
            catch (Exception e)
            {
                Log(2, "Powershell::setMbxPermission exception: " + e.Message);
                FillError(ServerName, "ERROR", "COMMAND_FAILED", "PowerShell", "Command", e.Message);
            }
            Log(2, "Powershell::setMbxPermission ends");
        }

        /// <summary>
        /// Assigns domain\user the roles that the Exchange jobs read through: View-Only
        /// Configuration (databases, servers, public folders), View-Only Recipients (mailboxes,
        /// their permissions and statistics) and Audit Logs (the audit log searches and policy).
        /// A role that fails is reported and the others are still assigned.
        /// </summary>
        public void assignRolePermission(_jstring* domain, _jstring* user)
        {
            Log(2, "Powershell::assignRolePermission starts");
            try
            {
                String account = EscapeString(ConvertJStringToCSString(domain) + "\\" + ConvertJStringToCSString(user), "'");
                foreach (String role in new String[] { "View-Only Configuration", "View-Only Recipients", "Audit Logs" })
                {
                    runCommand("New-ManagementRoleAssignment -Role '" + role + "' -User '" + account + "'", "assignRolePermission");
                }
            }
            catch (Exception e)
            {
                Log(2, "Powershell::assignRolePermission exception: " + e.Message);
                FillError(ServerName, "ERROR", "COMMAND_FAILED", "PowerShell", "Command", e.Message);
            }
            Log(2, "Powershell::assignRolePermission ends");
        }

        public void getMailboxPermission(_jstring* serverName, _jobjectArray* jmailboxEmailArray, _jobjectArray* jmailboxIdArray, _jobjectArray* jcolumns, _jobject* nativeListener) { throw new NotImplementedException(); }

        /// <summary>
        /// Creates the test user's mailbox. The password goes to the session as a SecureString
        /// variable, so it is not in the command text that is logged.
        /// </summary>
        public void createTestUser(_jstring* serverName, _jstring* testUserName, _jstring* uPN, _jstring* password, _jstring* orgUnit)
        {
            Log(2, "Powershell::createTestUser starts on " + ConvertJStringToCSString(serverName));
            try
            {
                if (isRunSpaceLoaded)
                {
                    ((Runspace)runSpaceHash["runspace"]).SessionStateProxy.SetVariable("testUserPassword", new NetworkCredential("", ConvertJStringToCSString(password)).SecurePassword);
                }
                runCommand("New-Mailbox -Name '" + EscapeString(ConvertJStringToCSString(testUserName), "'") + "' -UserPrincipalName '" + EscapeString(ConvertJStringToCSString(uPN), "'")
                           + "' -Password $testUserPassword -OrganizationalUnit '" + EscapeString(ConvertJStringToCSString(orgUnit), "'") + "'", "createTestUser");
            }
            catch (Exception e)
            {
                Log(2, "Powershell::createTestUser exception: " + e.Message);
                FillError(ServerName, "ERROR", "COMMAND_FAILED", "PowerShell", "Command", e.Message);
            }
            Log(2, "Powershell::createTestUser ends");
        }
    }

    public unsafe class InboxRulePowershell : Powershell
    {
        public InboxRulePowershell(JNIEnv_* jniEnv, _jstring* serverName, _jstring* connectionUrl, _jobject* domainCredentials, _jobject* nativeException, _jstring* emsSnapIn)
            : base(jniEnv, serverName, connectionUrl, domainCredentials, 0, nativeException, null, emsSnapIn)
        {
        }

        public int getForwardAddress(_jobjectArray* jmbxarray, _jobjectArray* jcolumns, _jobject* nativeListener) { throw new NotImplementedException(); }
    }

    public unsafe class MailboxFoldPermPowershell : Powershell
    {
        public MailboxFoldPermPowershell(JNIEnv_* jniEnv, _jstring* serverName, _jstring* connectionUrl, _jobject* domainCredentials, _jobject* nativeException, _jstring* emsSnapIn)
            : base(jniEnv, serverName, connectionUrl, domainCredentials, 0, nativeException, null, emsSnapIn)
        {
        }

        public void GetMailboxFolderPermission(_jstring* serverName, _jstring* serverVersion, _jobjectArray* jcolumns, _jobjectArray* jmailboxDNArrayList, _jobjectArray* jfolderArray, _jobject* nativeListener) { throw new NotImplementedException(); }
    }

    // Declarations of the Exchange Online members that later work fills; each throws until then.
    public unsafe partial class O365Powershell
    {
        public void setCredentials(JNIEnv_* jniEnv, _jobject* domainCredentials, msclr.interop.marshal_context context) { throw new NotImplementedException(); }
        public bool connectRemotePowerShell(Uri connectionUri, int attempt) { throw new NotImplementedException(); }
        public void executeCommand(_jstring* command, _jobjectArray* jcolumns, _jobject* nativeListener) { throw new NotImplementedException(); }
        public _jobject* executeCommand(_jstring* command, _jobjectArray* jcolumns) { throw new NotImplementedException(); }
        public void executeCommand(_jobjectArray* jmbxarray, _jstring* jcommand, _jobjectArray* jcolumns, _jobject* nativeListener) { throw new NotImplementedException(); }
        public void executeCommand(_jobjectArray* jmbxarray, _jobjectArray* jcolumns, _jobject* nativeListener) { throw new NotImplementedException(); }
    }

    // Declarations of the WMI members that later work fills; each throws until then.
    public unsafe partial class InvokeCmd
    {
        public void initializeRunspace(JNIEnv_* jniEnv, _jobject* domainCredentials, _jstring* runSpaceName) { throw new NotImplementedException(); }
        public _jobject* getVolume(JNIEnv_* jniEnv, _jstring* jserverName, _jobjectArray* jdrivesName, _jobjectArray* jcolumnList, _jobject* domainCredentials, _jstring* jrunspaceName) { throw new NotImplementedException(); }
        public _jobject* getCulture(JNIEnv_* jniEnv, _jstring* jserverName, _jobject* domainCredentials, _jstring* jrunspaceName) { throw new NotImplementedException(); }
        public void getCPUDetails(_jstring* serverName, _jobject* monitorList, _jstring* script) { throw new NotImplementedException(); }
        public void getMemoryDetails(_jstring* serverName, _jobject* monitorList) { throw new NotImplementedException(); }
    }
}
