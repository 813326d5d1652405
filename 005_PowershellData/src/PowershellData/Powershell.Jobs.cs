using System;
using System.Collections;
using System.Collections.ObjectModel;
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
        /// <summary>
        /// Takes the credential of domainCredentials and its user name, which keys the session cache.
        /// </summary>
        public void setCredentials(JNIEnv_* jniEnv, _jobject* domainCredentials, msclr.interop.marshal_context context)
        {
            creds = GetJNICredential(domainCredentials);
            isCredRcvd = creds != null;
            userNameFinal = isCredRcvd ? creds.UserName : "";
            Log(2, "O365Powershell::setCredentials user: " + userNameFinal);
        }

        /// <summary>
        /// Opens a session at connectionUri with Basic authentication, imports it and caches it for
        /// the user. A failure leaves its message in errMessage.
        /// </summary>
        public bool connectRemotePowerShell(Uri connectionUri, int attempt)
        {
            try
            {
                Log(2, "O365Powershell::connectRemotePowerShell attempt " + attempt + " at " + connectionUri);
                // The host owns its runspace, so removeRunSpace's Dispose of the cached host closes it.
                ps = PowerShell.Create(RunspaceMode.NewRunspace);
                runSpace = ps.Runspace;
                PSCommand cmd = new PSCommand();
                cmd.AddCommand("New-PSSession");
                cmd.AddParameter("ConfigurationName", "Microsoft.Exchange");
                cmd.AddParameter("ConnectionUri", connectionUri);
                if (isCredRcvd)
                {
                    cmd.AddParameter("Credential", creds);
                }
                cmd.AddParameter("Authentication", "Basic");
                cmd.AddParameter("AllowRedirection");
                ps.Commands = cmd;
                Collection<PSSession> sessions = ps.Invoke<PSSession>();
                String errMsg = null;
                Powershell session = new Powershell(env, ps);
                session.readError("connectRemotePowerShell", ref errMsg);
                if (sessions.Count != 1)
                {
                    throw new Exception(errMsg ?? "Unexpected number of Remote Runspace connections returned.");
                }
                cmd = new PSCommand();
                cmd.AddCommand("Set-Variable").AddParameter("Name", "session").AddParameter("Value", sessions[0]);
                ps.Commands = cmd;
                ps.Invoke();
                session.executeCommand("Import-PSSession -Session $session -AllowClobber", "connectRemotePowerShell", ref errMsg, false);
                runSpaceHash = new Hashtable();
                runSpaceHash.Add("powershell", ps);
                O365RunSpaceCache.addRunSpaceHash(userNameFinal, runSpaceHash);
                useCachedRunSpace = true;
                return true;
            }
            catch (Exception e)
            {
                Log(2, "O365Powershell::connectRemotePowerShell exception: " + e.Message);
                errMessage = e.Message;
                ps?.Dispose();
                ps = null;
                runSpace = null;
                return false;
            }
        }

        /// <summary>
        /// Runs the command and hands each output object to the listener as a row of the columns.
        /// </summary>
        public void executeCommand(_jstring* command, _jobjectArray* jcolumns, _jobject* nativeListener)
        {
            Log(2, "O365Powershell::executeCommand starts");
            loadSession();
            runCommand(ConvertJStringToCSString(command), userNameFinal, "executeCommand", jcolumns, nativeListener, null);
            Log(2, "O365Powershell::executeCommand ends");
        }

        /// <summary>
        /// Runs the command and returns its output as a java.util.ArrayList of rows.
        /// </summary>
        public _jobject* executeCommand(_jstring* command, _jobjectArray* jcolumns)
        {
            Log(2, "O365Powershell::executeCommand list starts");
            _jobject* list = NewJNIList();
            loadSession();
            runCommand(ConvertJStringToCSString(command), userNameFinal, "executeCommand", jcolumns, null, list);
            return list;
        }

        /// <summary>
        /// Runs jcommand with -Identity for each mailbox, e.g. Get-MailboxStatistics, and sends the rows
        /// to the listener.
        /// </summary>
        public void executeCommand(_jobjectArray* jmbxarray, _jstring* jcommand, _jobjectArray* jcolumns, _jobject* nativeListener)
        {
            Log(2, "O365Powershell::executeCommand statistics starts");
            CmdletDetails cmdLetDetails = new CmdletDetails(ConvertJStringToCSString(jcommand), null, "Identity", null);
            loadSession();
            foreach (String mailbox in convertJsObjArrayToList(jmbxarray))
            {
                runCommand(cmdLetDetails.GetConstructedCommand(mailbox), mailbox, "executeCommand", jcolumns, nativeListener, null);
            }
        }

        /// <summary>
        /// The mobile devices of each mailbox (Get-MobileDeviceStatistics -Mailbox), sent to the
        /// listener as rows of the columns.
        /// </summary>
        public void executeCommand(_jobjectArray* jmbxarray, _jobjectArray* jcolumns, _jobject* nativeListener)
        {
            Log(2, "O365Powershell::executeCommand sync starts");
            CmdletDetails cmdLetDetails = new CmdletDetails("Get-MobileDeviceStatistics", null, "Mailbox", null);
            loadSession();
            foreach (String mailbox in convertJsObjArrayToList(jmbxarray))
            {
                runCommand(cmdLetDetails.GetConstructedCommand(mailbox), mailbox, "executeCommand", jcolumns, nativeListener, null);
            }
        }

        /// <summary>
        /// Takes the user's cached session, or prepares one. A session that can't be opened is
        /// reported through nativeException, and no command then runs.
        /// </summary>
        private bool loadSession()
        {
            if (useCachedRunSpace)
            {
                ps = (PowerShell)runSpaceHash["powershell"];
            }
            else if (!prepareRemotePowerShell())
            {
                FillError(userNameFinal, "ERROR", "CONNECTION_FAILED", "PowerShell", "Connection", errMessage);
            }
            return ps != null;
        }

        /// <summary>
        /// Runs the command in the session and sends its rows to the listener, or adds them to the
        /// list. An error is reported under key. When the session throws, it is dropped and the
        /// command runs once more in a new one.
        /// </summary>
        private void runCommand(String command, String key, String method, _jobjectArray* jcolumns, _jobject* listener, _jobject* list)
        {
            if (ps == null)
            {
                return;
            }
            String errMsg = null;
            Powershell session = new Powershell(env, ps);
            Collection<PSObject> results = new Collection<PSObject>();
            try
            {
                results = session.executeCommand(command, method, ref errMsg, false);
            }
            catch (Exception e)
            {
                Log(2, "O365Powershell::" + method + " exception: " + e.Message);
                errMsg = e.Message;
                if (reloadOnException)
                {
                    reloadOnException = false;
                    removeRunSpace();
                    useCachedRunSpace = false;
                    ps = null;
                    loadSession();
                    runCommand(command, key, method, jcolumns, listener, list);
                    return;
                }
            }
            if (errMsg != null)
            {
                FillError(key, "ERROR", "COMMAND_FAILED", "PowerShell", "Command", errMsg);
            }
            session.sendRows(results, jcolumns, listener, list);
        }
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
