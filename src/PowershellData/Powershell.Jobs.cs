using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net;
using msclr.interop;

namespace PowershellData
{
    // The job members of PSNativeHandler.
    public unsafe partial class Powershell
    {
        private JavaVM_* javaVM;

        /// <summary>
        /// The Identity of each audit record that an earlier run delivered: such a record is not
        /// delivered again.
        /// </summary>
        public void setOldIdentities(_jobjectArray* oldIdentities)
        {
            oldValues = convertJsObjArrayToList(oldIdentities);
            Log(2, "Powershell::setOldIdentities count: " + oldValues.Count);
        }

        /// <summary>
        /// Searches the audit log of each mailbox of mbxNames from index on, between its dates of
        /// startDates and endDates. Records go to the callback list as they arrive, with the UPN of
        /// the same position of mailboxUpnList. Returns a java.lang.Integer: the records delivered.
        /// </summary>
        public _jobject* executeSearchCmdAsync(CmdletDetails cmdLetDetails, _jobject* mbxNames, _jobject* startDates, _jobject* endDates, int index)
        {
            int total = 0;
            Log(2, "Powershell::executeSearchCmdAsync starts");
            this.cmdLetDetails = cmdLetDetails;
            if (isRunSpaceLoaded)
            {
                _jobject* callBackList = jCallBackList;
                beginDataAdded();
                // A local session caches only its runspace, so the search gets a host over it.
                if (!isRemoteShell)
                {
                    PowerShellHost = PowerShell.Create();
                    PowerShellHost.Runspace = (Runspace)runSpaceHash["runspace"];
                }
                int size = env->CallIntMethodA(mbxNames, listSizeID, null);
                for (itr = index; itr < size; itr++)
                {
                    String identity = getListString(mbxNames, itr);
                    jvalue arg = default;
                    arg.i = itr;
                    _jobject* upn = jmailboxUpnList == null ? null : env->CallObjectMethodA(jmailboxUpnList, listGetID, &arg);
                    mailboxUPNIdentity = upn == null ? null : env->NewGlobalRef(upn);
                    String errMsg = null;
                    try
                    {
                        ExecuteSearchCmdletASync(cmdLetDetails, identity, getListString(startDates, itr), getListString(endDates, itr));
                        readError("executeSearchCmdAsync", ref errMsg);
                        // A terminating error ends the search without an error record.
                        if (PowerShellHost.InvocationStateInfo.State == PSInvocationState.Failed)
                        {
                            errMsg += PowerShellHost.InvocationStateInfo.Reason.Message;
                        }
                    }
                    catch (Exception e)
                    {
                        Log(2, "Powershell::executeSearchCmdAsync exception: " + e.Message);
                        errMsg = e.Message;
                    }
                    if (errMsg != null)
                    {
                        FillError(identity, "ERROR", "COMMAND_FAILED", "PowerShell", "Command", errMsg);
                    }
                    total += recordCount;
                    if (upn != null)
                    {
                        env->DeleteGlobalRef(mailboxUPNIdentity);
                        env->DeleteLocalRef(upn);
                        mailboxUPNIdentity = null;
                    }
                }
                if (!isRemoteShell)
                {
                    PowerShellHost.Dispose();
                    PowerShellHost = null;
                }
                env->DeleteGlobalRef(jCallBackList);
                jCallBackList = callBackList;
            }
            Log(2, "Powershell::executeSearchCmdAsync ends, records: " + total);
            return NewJNIInteger(total);
        }

        /// <summary>
        /// Raised on the pipeline's thread for each record while the caller waits for the search.
        /// A JNIEnv and local references belong to one thread, so this thread attaches to the JVM
        /// and works through a copy whose JNI ids are its own; the callback list and the UPN are
        /// global references (beginDataAdded).
        /// </summary>
        private void outputCollection_MailboxAuditDataAdded(object sender, DataAddedEventArgs e)
        {
            JNIEnv_* threadEnv = null;
            javaVM->AttachCurrentThread(&threadEnv, null);
            Powershell worker = (Powershell)MemberwiseClone();
            worker.InitializeJNIIDs(threadEnv);
            try
            {
                worker.sendRecord(((PSDataCollection<PSObject>)sender)[e.Index]);
                recordCount = worker.recordCount;
            }
            catch (Exception ex)
            {
                worker.Log(2, "Powershell::outputCollection_MailboxAuditDataAdded exception: " + ex.Message);
            }
            finally
            {
                javaVM->DetachCurrentThread();
            }
        }

        /// <summary>
        /// Hands an audit record to the callback list as a row of the columns, with the mailbox's
        /// UPN when there is one, unless an earlier run delivered it (its Identity is an old one).
        /// </summary>
        private void sendRecord(PSObject record)
        {
            PSPropertyInfo identity = record.Properties["Identity"];
            oldIdentity = identity == null || identity.Value == null ? "" : identity.Value.ToString();
            isOldIdentity = oldValues != null && oldValues.Contains(oldIdentity);
            if (isOldIdentity)
            {
                Log(1, "Powershell::sendRecord skips old identity " + oldIdentity);
                return;
            }
            _jobject* row = getRow(record, cmdLetDetails.columns);
            if (mailboxUPNIdentity != null)
            {
                marshal_context context = new marshal_context();
                PutJNIHashValue(row, ConvertJStringToCSString((_jstring*)mailboxUPNIdentity), context.Marshal_AsSByte("MailboxUPN"));
                context.Dispose();
            }
            UpdateJNIListener(jCallBackList, row);
            env->DeleteLocalRef(row);
            recordCount++;
        }

        /// <summary>
        /// Keeps the JVM, which the DataAdded handler's thread attaches to, and makes the callback
        /// list a global reference, which that thread may use. The caller restores and deletes it.
        /// </summary>
        private void beginDataAdded()
        {
            fixed (JavaVM_** vm = &javaVM)
            {
                env->GetJavaVM(vm);
            }
            jCallBackList = env->NewGlobalRef(jCallBackList);
        }

        private String getListString(_jobject* list, int i)
        {
            jvalue arg = default;
            arg.i = i;
            _jstring* value = (_jstring*)env->CallObjectMethodA(list, listGetID, &arg);
            String result = ConvertJStringToCSString(value);
            if (value != null)
            {
                env->DeleteLocalRef((_jobject*)value);
            }
            return result;
        }

        /// <summary>
        /// The remote path of getPublicFolderSize: runs the command on the remote host with
        /// BeginInvoke, then sends its rows of the columns to the listener on this thread. Without
        /// a session it runs nothing: initializeVariables has reported why.
        /// </summary>
        public void ExecuteCmdletAsync(CmdletDetails cmdLetDetails)
        {
            Log(2, "Powershell::ExecuteCmdletAsync starts");
            PSDataCollection<PSObject> output = new PSDataCollection<PSObject>();
            if (isRunSpaceLoaded)
            {
                invokeAsync(cmdLetDetails.GetConstructedCommand(), "ExecuteCmdletAsync", output);
            }
            sendRows(output.ReadAll(), cmdLetDetails.columns, nativeListener, null);
            Log(2, "Powershell::ExecuteCmdletAsync ends");
        }

        /// <summary>
        /// The local path: runs the statistics command and sends a row of the columns for each
        /// folder to the listener.
        /// </summary>
        public void getPublicFolderSize(CmdletDetails cmdLetDetails)
        {
            Log(2, "Powershell::getPublicFolderSize starts");
            sendRows(runCommand(cmdLetDetails.GetConstructedCommand(), "getPublicFolderSize"), cmdLetDetails.columns, nativeListener, null);
            Log(2, "Powershell::getPublicFolderSize ends");
        }

        /// <summary>
        /// For each row of templateValues (a java.util.ArrayList of java.util.Hashtable) from index
        /// on, runs the command with the row's value of templateKey and sends the rows of the
        /// columns to sourceListener. A row without that key is reported and the others still run.
        /// </summary>
        public void executeCmdLets(CmdletDetails cmdLetDetails, _jobject* templateValues, _jobject* sourceListener, int index)
        {
            Log(2, "Powershell::executeCmdLets starts");
            jvalue key = default;
            key.l = (_jobject*)ConvertCSStringToJString(cmdLetDetails.templateKey);
            int size = templateValues == null ? 0 : env->CallIntMethodA(templateValues, listSizeID, null);
            for (int i = index; i < size; i++)
            {
                jvalue position = default;
                position.i = i;
                _jobject* row = env->CallObjectMethodA(templateValues, listGetID, &position);
                _jstring* value = (_jstring*)env->CallObjectMethodA(row, jMtdGetHashtable, &key);
                String identity = ConvertJStringToCSString(value);
                if (identity == null)
                {
                    FillError(ServerName, "ERROR", "COMMAND_FAILED", "PowerShell", "Command", "Template row " + i + " has no " + cmdLetDetails.templateKey);
                }
                else
                {
                    sendRows(runCommand(cmdLetDetails.GetConstructedCommand(identity), "executeCmdLets"), cmdLetDetails.columns, sourceListener, null);
                    Module1.DeleteLocalRef(env, (_jobject*)value);
                }
                Module1.DeleteLocalRef(env, row);
            }
            Module1.DeleteLocalRef(env, key.l);
            Log(2, "Powershell::executeCmdLets ends");
        }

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

        /// <summary>
        /// Runs the admin audit search on the remote host; records go to the callback list as they
        /// arrive. Returns a java.lang.Integer: the records delivered.
        /// </summary>
        public _jobject* execAdminAuditSearchCmdAsync(CmdletDetails cmdLetDetails)
        {
            Log(2, "Powershell::execAdminAuditSearchCmdAsync starts");
            this.cmdLetDetails = cmdLetDetails;
            recordCount = 0;
            if (isRunSpaceLoaded)
            {
                _jobject* callBackList = jCallBackList;
                beginDataAdded();
                PSDataCollection<PSObject> output = new PSDataCollection<PSObject>();
                output.DataAdded += new EventHandler<DataAddedEventArgs>(outputCollection_MailboxAuditDataAdded);
                invokeAsync(getAdminAuditCommand(), "execAdminAuditSearchCmdAsync", output);
                output.DataAdded -= new EventHandler<DataAddedEventArgs>(outputCollection_MailboxAuditDataAdded);
                env->DeleteGlobalRef(jCallBackList);
                jCallBackList = callBackList;
            }
            return NewJNIInteger(recordCount);
        }

        /// <summary>
        /// Runs the admin audit search in the local EMS runspace and hands its records to the
        /// callback list. Returns a java.lang.Integer: the records delivered.
        /// </summary>
        public _jobject* execAdminAuditSearchCmdEms(CmdletDetails cmdLetDetails)
        {
            Log(2, "Powershell::execAdminAuditSearchCmdEms starts");
            this.cmdLetDetails = cmdLetDetails;
            recordCount = 0;
            foreach (PSObject record in runCommand(getAdminAuditCommand(), "execAdminAuditSearchCmdEms"))
            {
                sendRecord(record);
            }
            return NewJNIInteger(recordCount);
        }

        /// <summary>
        /// The search, piped to Select-Object over selObjColList when it names any column.
        /// </summary>
        private String getAdminAuditCommand()
        {
            String command = cmdLetDetails.GetConstructedCommand();
            if (selObjColList.Count > 0)
            {
                command += " | Select-Object " + String.Join(",", selObjColList);
            }
            return command;
        }

        /// <summary>
        /// Runs the monitoring command on the remote host with BeginInvoke. The rows go to the
        /// listener and the monitor list; returns a java.lang.Integer: the rows made.
        /// </summary>
        public _jobject* executeMonitorCommandAsync()
        {
            Log(2, "Powershell::executeMonitorCommandAsync starts");
            PSDataCollection<PSObject> output = new PSDataCollection<PSObject>();
            if (isRunSpaceLoaded)
            {
                invokeAsync(monitorCommand, "executeMonitorCommandAsync", output);
            }
            return NewJNIInteger(sendMonitorRows(output, colNames, nativeListener, jmonitorDetails));
        }

        /// <summary>
        /// Runs the monitoring command in the local EMS runspace. The rows go to the listener and
        /// the monitor list; returns a java.lang.Integer: the rows made.
        /// </summary>
        public _jobject* executeMonitorCommand()
        {
            Log(2, "Powershell::executeMonitorCommand starts");
            String status = null;
            return NewJNIInteger(sendMonitorRows(runCommand(monitorCommand, "executeMonitorCommand", ref status, true), colNames, nativeListener, jmonitorDetails));
        }

        /// <summary>
        /// Makes a row of the columns, or of all its properties when there are none, from each
        /// object; each row goes to the listener and to monitorList. Returns the rows made.
        /// </summary>
        internal int sendMonitorRows(IEnumerable<PSObject> results, List<String> columns, _jobject* listener, _jobject* monitorList)
        {
            int count = 0;
            foreach (PSObject pso in results)
            {
                _jobject* row = getRow(pso, columns ?? pso.Properties.Select(property => property.Name).ToList());
                UpdateJNIListener(listener, row);
                AddJNIListValue(monitorList, row);
                env->DeleteLocalRef(row);
                count++;
            }
            return count;
        }

        /// <summary>
        /// Runs the command on the remote host with BeginInvoke, its text kept out of the log, and
        /// its output going to output as it arrives. Any error is logged and reported through
        /// nativeException.
        /// </summary>
        private void invokeAsync(String command, String method, PSDataCollection<PSObject> output)
        {
            String errMsg = null;
            Log(2, "Powershell::" + method + " runs the command with BeginInvoke");
            try
            {
                clearStreams();
                PowerShellHost.Commands = new PSCommand().AddScript(command);
                PowerShellHost.EndInvoke(PowerShellHost.BeginInvoke<PSObject, PSObject>(null, output));
                readError(method, ref errMsg);
            }
            catch (Exception e)
            {
                Log(2, "Powershell::" + method + " exception: " + e.Message);
                errMsg = e.Message;
            }
            if (errMsg != null)
            {
                FillError(ServerName, "ERROR", "COMMAND_FAILED", "PowerShell", "Command", errMsg);
            }
        }

        /// <summary>
        /// The administrative permissions of serverName's public folders, as rows of jcolumns sent
        /// to the listener. Exchange 2007's shell reads permissions from its own server unless
        /// -Server names one, so for 2007 (a serverVersion such as "Exchange2007_SP1") the
        /// permission cmdlet names the server too.
        /// </summary>
        public void GetPFAdminPermission(_jstring* serverName, _jstring* serverVersion, _jobjectArray* jcolumns, _jobject* nativeListener)
        {
            Log(2, "Powershell::GetPFAdminPermission starts");
            String server = new CmdletDetails("", null, "Server", null).GetConstructedCommand(ConvertJStringToCSString(serverName) ?? "");
            String command = "Get-PublicFolder -Recurse" + server + " | Get-PublicFolderAdministrativePermission";
            if ((ConvertJStringToCSString(serverVersion) ?? "").Contains("2007"))
            {
                command += server;
            }
            sendRows(runCommand(command, "GetPFAdminPermission"), jcolumns, nativeListener, null);
            Log(2, "Powershell::GetPFAdminPermission ends");
        }

        /// <summary>
        /// As GetPFAdminPermission, with the client permissions.
        /// </summary>
        public void GetPFClientPermission(_jstring* serverName, _jstring* serverVersion, _jobjectArray* jcolumns, _jobject* nativeListener)
        {
            Log(2, "Powershell::GetPFClientPermission starts");
            String server = new CmdletDetails("", null, "Server", null).GetConstructedCommand(ConvertJStringToCSString(serverName) ?? "");
            String command = "Get-PublicFolder -Recurse" + server + " | Get-PublicFolderClientPermission";
            if ((ConvertJStringToCSString(serverVersion) ?? "").Contains("2007"))
            {
                command += server;
            }
            sendRows(runCommand(command, "GetPFClientPermission"), jcolumns, nativeListener, null);
            Log(2, "Powershell::GetPFClientPermission ends");
        }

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

    // The Exchange Online job members.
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
                new Powershell(env, ps).importRemoteSession(connectionUri, creds, "Basic", true);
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

    // The WMI jobs, each in the runspace cached under the name that Java gives.
    public unsafe partial class InvokeCmd
    {
        /// <summary>
        /// Takes the credentials, then opens or reuses the runspace cached under runSpaceName.
        /// </summary>
        public void initializeRunspace(JNIEnv_* jniEnv, _jobject* domainCredentials, _jstring* runSpaceName)
        {
            Log(2, "InvokeCmd::initializeRunspace starts");
            creds = GetJNICredential(domainCredentials);
            isCredRcvd = creds != null;
            userNameFinal = isCredRcvd ? creds.UserName : "";
            this.runSpaceName = ConvertJStringToCSString(runSpaceName);
            reloadOnException = true;
            gotrunSpace = true;
            configureRunspace(this.runSpaceName);
            Log(2, "InvokeCmd::initializeRunspace ends for user: " + userNameFinal);
        }

        /// <summary>
        /// The server's volumes of the asked drives ("C:", as WMI names them) as a java.util.ArrayList
        /// of rows of the columns. The constructor used here sets no error object, so failures are
        /// only logged.
        /// </summary>
        public _jobject* getVolume(JNIEnv_* jniEnv, _jstring* jserverName, _jobjectArray* jdrivesName, _jobjectArray* jcolumnList, _jobject* domainCredentials, _jstring* jrunspaceName)
        {
            Log(2, "InvokeCmd::getVolume starts");
            _jobject* volumes = NewJNIList();
            String serverName = ConvertJStringToCSString(jserverName);
            initializeRunspace(jniEnv, domainCredentials, jrunspaceName);
            List<String> drives = convertJsObjArrayToList(jdrivesName).ConvertAll(drive => "DriveLetter = '" + drive + "'");
            if (drives.Count > 0)
            {
                String filter = EscapeString(String.Join(" OR ", drives), "'");
                Collection<PSObject> results = getWmiObject(serverName, "Win32_Volume -Filter '" + filter + "'", "getVolume", false);
                new Powershell(env, ps) { isRemoteShell = false }.sendRows(results, jcolumnList, null, volumes);
            }
            Log(2, "InvokeCmd::getVolume ends");
            return volumes;
        }

        /// <summary>
        /// The culture name of the server's locale (e.g. "en-US" for 0409) as a java.lang.String,
        /// or null when it can't be read. Failures are only logged, as in getVolume.
        /// </summary>
        public _jobject* getCulture(JNIEnv_* jniEnv, _jstring* jserverName, _jobject* domainCredentials, _jstring* jrunspaceName)
        {
            Log(2, "InvokeCmd::getCulture starts");
            _jobject* culture = null;
            String serverName = ConvertJStringToCSString(jserverName);
            initializeRunspace(jniEnv, domainCredentials, jrunspaceName);
            try
            {
                foreach (PSObject pso in getWmiObject(serverName, "Win32_OperatingSystem", "getCulture", false))
                {
                    int locale = Convert.ToInt32(pso.Properties["Locale"].Value.ToString(), 16);
                    culture = (_jobject*)ConvertCSStringToJString(CultureInfo.GetCultureInfo(locale).Name);
                }
            }
            catch (Exception e)
            {
                Log(2, "InvokeCmd::getCulture exception: " + e.Message);
                FillError(serverName, "ERROR", "COMMAND_FAILED", "PowerShell", "Command", e.Message);
            }
            return culture;
        }

        /// <summary>
        /// Runs the caller's script, which finds the server in $ComputerName and the credential in
        /// $Credential, as a monitoring command. Each output object becomes a row of its
        /// properties, sent to the listener and added to monitorList.
        /// </summary>
        public void getCPUDetails(_jstring* serverName, _jobject* monitorList, _jstring* script)
        {
            Log(2, "InvokeCmd::getCPUDetails starts");
            String server = ConvertJStringToCSString(serverName);
            new Powershell(env, ps) { isRemoteShell = false }.sendMonitorRows(runScript(server, ConvertJStringToCSString(script), "getCPUDetails", true), colNames, nativeListener, monitorList);
            Log(2, "InvokeCmd::getCPUDetails ends");
        }

        /// <summary>
        /// The memory figures (in KB) of the server's operating system, as a row sent to the
        /// listener and added to monitorList.
        /// </summary>
        public void getMemoryDetails(_jstring* serverName, _jobject* monitorList)
        {
            Log(2, "InvokeCmd::getMemoryDetails starts");
            colNames = new List<String> { "TotalVisibleMemorySize", "FreePhysicalMemory", "TotalVirtualMemorySize", "FreeVirtualMemory" };
            new Powershell(env, ps) { isRemoteShell = false }.sendMonitorRows(getWmiObject(ConvertJStringToCSString(serverName), "Win32_OperatingSystem", "getMemoryDetails", true), colNames, nativeListener, monitorList);
            Log(2, "InvokeCmd::getMemoryDetails ends");
        }

        private Collection<PSObject> getWmiObject(String serverName, String arguments, String method, bool isMonitoring)
        {
            String credential = isCredRcvd ? " -Credential $Credential" : "";
            return runScript(serverName, "Get-WmiObject -Class " + arguments + " -ComputerName $ComputerName" + credential, method, isMonitoring);
        }

        /// <summary>
        /// Runs the script in the runspace, with the server in $ComputerName and the credential in
        /// $Credential. A failure reinitialises the runspace once and runs the script again; a
        /// failure after that is logged and reported under the server's name.
        /// </summary>
        private Collection<PSObject> runScript(String serverName, String script, String method, bool isMonitoring)
        {
            Collection<PSObject> results = new Collection<PSObject>();
            String errMsg = null;
            try
            {
                if (!gotrunSpace)
                {
                    throw new Exception("Unable to open the runspace " + runSpaceName);
                }
                ps.Runspace.SessionStateProxy.SetVariable("ComputerName", serverName);
                ps.Runspace.SessionStateProxy.SetVariable("Credential", creds);
                results = new Powershell(env, ps).executeCommand(script, method, ref errMsg, isMonitoring);
            }
            catch (Exception e)
            {
                errMsg = e.Message;
            }
            if (errMsg != null && reloadOnException)
            {
                Log(2, "InvokeCmd::" + method + " exception: " + errMsg + ", reinitialising the runspace");
                reloadOnException = false;
                gotrunSpace = true;
                reintializeRunspace();
                return runScript(serverName, script, method, isMonitoring);
            }
            if (errMsg != null)
            {
                Log(2, "InvokeCmd::" + method + " exception: " + errMsg);
                FillError(serverName, "ERROR", "COMMAND_FAILED", "PowerShell", "Command", errMsg);
            }
            return results;
        }
    }
}
