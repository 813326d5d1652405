using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;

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

        /// <summary>
        /// For each mailbox DN, the archive's statistics give the columns, and the mailbox that
        /// Get-Mailbox passes down the pipeline gives the pipelineColumns, in one row.
        /// </summary>
        public void executeArchiveCommand(_jobjectArray* mbxDNArray, _jobjectArray* columns, _jobjectArray* pipelineColumns, _jobject* nativeListener)
        {
            Log(2, "Powershell::executeArchiveCommand starts");
            List<String> columnNames = convertJsObjArrayToList(columns);
            List<String> pipelineNames = convertJsObjArrayToList(pipelineColumns);
            columnNames.AddRange(pipelineNames);
            CmdletDetails cmdLetDetails = new CmdletDetails("Get-Mailbox", null, "Identity", null);
            foreach (String mbxDN in convertJsObjArrayToList(mbxDNArray))
            {
                try
                {
                    String command = cmdLetDetails.GetConstructedCommand(mbxDN) + " -PipelineVariable mailbox | Get-MailboxStatistics -Archive"
                                     + " | Select-Object @{n='Statistics';e={$_}}, @{n='Mailbox';e={$mailbox}}";
                    foreach (PSObject pso in runCommand(command, "executeArchiveCommand"))
                    {
                        PSObject statistics = PSObject.AsPSObject(pso.Properties["Statistics"].Value);
                        PSObject mailbox = PSObject.AsPSObject(pso.Properties["Mailbox"].Value);
                        foreach (String column in pipelineNames)
                        {
                            statistics.Properties.Remove(column);
                            statistics.Properties.Add(new PSNoteProperty(column, mailbox.Properties[column]?.Value));
                        }
                        _jobject* row = getRow(statistics, columnNames);
                        UpdateJNIListener(nativeListener, row);
                        Module1.DeleteLocalRef(env, row);
                    }
                }
                catch (Exception e)
                {
                    Log(2, "Powershell::executeArchiveCommand exception: " + e.Message);
                    FillError(mbxDN, "ERROR", "COMMAND_FAILED", "PowerShell", "Command", e.Message);
                }
            }
            Log(2, "Powershell::executeArchiveCommand ends");
        }

        /// <summary>
        /// The booking settings of each room mailbox. Exchange 2007 (a serverVersion such as
        /// "Exchange2007_SP1") shows them with Get-MailboxCalendarSettings, later versions with
        /// Get-CalendarProcessing.
        /// </summary>
        public void getRoomDetails(_jobjectArray* jmbxarray, _jstring* serverParam, _jstring* serverVersion, _jobject* nativeListener, _jobjectArray* jcolumns)
        {
            Log(2, "Powershell::getRoomDetails starts");
            String version = ConvertJStringToCSString(serverVersion) ?? "";
            String command = version.Contains("2007") ? "Get-MailboxCalendarSettings" : "Get-CalendarProcessing";
            sendRowsForEach(new CmdletDetails(command, null, "Identity", null), convertJsObjArrayToList(jmbxarray), "", jcolumns, nativeListener, "getRoomDetails");
            Log(2, "Powershell::getRoomDetails ends");
        }

        public void executeStatisticsCommand(_jstring* serverName, _jobjectArray* jmbxarray, _jobjectArray* jcolumns, _jobject* nativeListener)
        {
            Log(2, "Powershell::executeStatisticsCommand starts");
            sendRowsForEach(new CmdletDetails("Get-MailboxStatistics", null, "Identity", null), convertJsObjArrayToList(jmbxarray), "", jcolumns, nativeListener, "executeStatisticsCommand");
            Log(2, "Powershell::executeStatisticsCommand ends");
        }

        /// <summary>
        /// The creation details of each mailbox (WhenCreated and the like) from Get-Mailbox.
        /// </summary>
        public void executeCreationCommand(_jstring* serverName, _jobjectArray* jmbxarray, _jobjectArray* jcolumns, _jobject* nativeListener)
        {
            Log(2, "Powershell::executeCreationCommand starts");
            sendRowsForEach(new CmdletDetails("Get-Mailbox", null, "Identity", null), convertJsObjArrayToList(jmbxarray), "", jcolumns, nativeListener, "executeCreationCommand");
            Log(2, "Powershell::executeCreationCommand ends");
        }

        /// <summary>
        /// Runs the cmdlet once for each value of its parameter, followed by the pipeline, and
        /// hands each output object to the listener as a row of the columns. A failure for one
        /// value is reported and the others still run. Returns the number of rows sent.
        /// </summary>
        protected int sendRowsForEach(CmdletDetails cmdLetDetails, List<String> values, String pipeline, _jobjectArray* jcolumns, _jobject* nativeListener, String method)
        {
            int count = 0;
            foreach (String value in values)
            {
                try
                {
                    Collection<PSObject> results = runCommand(cmdLetDetails.GetConstructedCommand(value) + pipeline, method);
                    sendRows(results, jcolumns, nativeListener, null);
                    count += results.Count;
                }
                catch (Exception e)
                {
                    Log(2, "Powershell::" + method + " exception: " + e.Message);
                    FillError(value, "ERROR", "COMMAND_FAILED", "PowerShell", "Command", e.Message);
                }
            }
            return count;
        }
        public _jobject* execAdminAuditSearchCmdAsync(CmdletDetails cmdLetDetails) { throw new NotImplementedException(); }
        public _jobject* execAdminAuditSearchCmdEms(CmdletDetails cmdLetDetails) { throw new NotImplementedException(); }
        public _jobject* executeMonitorCommandAsync() { throw new NotImplementedException(); }
        public _jobject* executeMonitorCommand() { throw new NotImplementedException(); }
        public void GetPFAdminPermission(_jstring* serverName, _jstring* serverVersion, _jobjectArray* jcolumns, _jobject* nativeListener) { throw new NotImplementedException(); }
        public void GetPFClientPermission(_jstring* serverName, _jstring* serverVersion, _jobjectArray* jcolumns, _jobject* nativeListener) { throw new NotImplementedException(); }
        public void setCalendarpermission(_jstring* domain, _jstring* user, _jobjectArray* jmbxarray) { throw new NotImplementedException(); }
        public void setMbxPermission(_jstring* domain, _jstring* user, _jobjectArray* jserverArray, _jobjectArray* jmbxArray) { throw new NotImplementedException(); }
        public void assignRolePermission(_jstring* domain, _jstring* user) { throw new NotImplementedException(); }

        /// <summary>
        /// For each (email, id) pair, the rows of Get-MailboxPermission carry the id as mailboxId.
        /// </summary>
        public void getMailboxPermission(_jstring* serverName, _jobjectArray* jmailboxEmailArray, _jobjectArray* jmailboxIdArray, _jobjectArray* jcolumns, _jobject* nativeListener)
        {
            Log(2, "Powershell::getMailboxPermission starts");
            List<String> columnNames = convertJsObjArrayToList(jcolumns);
            List<String> emails = convertJsObjArrayToList(jmailboxEmailArray);
            CmdletDetails cmdLetDetails = new CmdletDetails("Get-MailboxPermission", null, "Identity", null);
            msclr.interop.marshal_context context = new msclr.interop.marshal_context();
            for (int i = 0; i < emails.Count; i++)
            {
                try
                {
                    _jobject* jid = Module1.GetObjectArrayElement(env, jmailboxIdArray, i);
                    String mailboxId = jid == null ? "" : env->CallLongMethodA(jid, longValueID, null).ToString();
                    if (jid != null)
                    {
                        Module1.DeleteLocalRef(env, jid);
                    }
                    foreach (PSObject pso in runCommand(cmdLetDetails.GetConstructedCommand(emails[i]), "getMailboxPermission"))
                    {
                        _jobject* row = getRow(pso, columnNames);
                        PutJNIHashValue(row, mailboxId, context.Marshal_AsSByte("mailboxId"));
                        UpdateJNIListener(nativeListener, row);
                        Module1.DeleteLocalRef(env, row);
                    }
                }
                catch (Exception e)
                {
                    Log(2, "Powershell::getMailboxPermission exception: " + e.Message);
                    FillError(emails[i], "ERROR", "COMMAND_FAILED", "PowerShell", "Command", e.Message);
                }
            }
            context.Dispose();
            Log(2, "Powershell::getMailboxPermission ends");
        }
        public void createTestUser(_jstring* serverName, _jstring* testUserName, _jstring* uPN, _jstring* password, _jstring* orgUnit) { throw new NotImplementedException(); }
    }

    public unsafe class InboxRulePowershell : Powershell
    {
        public InboxRulePowershell(JNIEnv_* jniEnv, _jstring* serverName, _jstring* connectionUrl, _jobject* domainCredentials, _jobject* nativeException, _jstring* emsSnapIn)
            : base(jniEnv, serverName, connectionUrl, domainCredentials, 0, nativeException, null, emsSnapIn)
        {
        }

        /// <summary>
        /// The inbox rules of each mailbox that forward or redirect mail become rows of the
        /// columns. Returns how many such rules were found.
        /// </summary>
        public int getForwardAddress(_jobjectArray* jmbxarray, _jobjectArray* jcolumns, _jobject* nativeListener)
        {
            Log(2, "InboxRulePowershell::getForwardAddress starts");
            int count = sendRowsForEach(new CmdletDetails("Get-InboxRule", null, "Mailbox", null), convertJsObjArrayToList(jmbxarray),
                                        " | Where-Object { $_.ForwardTo -or $_.ForwardAsAttachmentTo -or $_.RedirectTo }", jcolumns, nativeListener, "getForwardAddress");
            Log(2, "InboxRulePowershell::getForwardAddress found " + count);
            return count;
        }
    }

    public unsafe class MailboxFoldPermPowershell : Powershell
    {
        public MailboxFoldPermPowershell(JNIEnv_* jniEnv, _jstring* serverName, _jstring* connectionUrl, _jobject* domainCredentials, _jobject* nativeException, _jstring* emsSnapIn)
            : base(jniEnv, serverName, connectionUrl, domainCredentials, 0, nativeException, null, emsSnapIn)
        {
        }

        /// <summary>
        /// The permissions on each mailbox's folders, one Get-MailboxFolderPermission on
        /// 'mailbox:\folder' for each pair.
        /// </summary>
        public void GetMailboxFolderPermission(_jstring* serverName, _jstring* serverVersion, _jobjectArray* jcolumns, _jobjectArray* jmailboxDNArrayList, _jobjectArray* jfolderArray, _jobject* nativeListener)
        {
            Log(2, "MailboxFoldPermPowershell::GetMailboxFolderPermission starts");
            List<String> folders = convertJsObjArrayToList(jfolderArray);
            List<String> identities = new List<String>();
            foreach (String mailbox in convertJsObjArrayToList(jmailboxDNArrayList))
            {
                foreach (String folder in folders)
                {
                    identities.Add(mailbox + ":\\" + folder);
                }
            }
            sendRowsForEach(new CmdletDetails("Get-MailboxFolderPermission", null, "Identity", null), identities, "", jcolumns, nativeListener, "GetMailboxFolderPermission");
            Log(2, "MailboxFoldPermPowershell::GetMailboxFolderPermission ends");
        }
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
