using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using msclr.interop;

namespace PowershellData
{
    // Declarations of the job members that later work fills; each throws until then.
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
            return newInteger(total);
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

        private _jobject* newInteger(int value)
        {
            jvalue arg = default;
            arg.i = value;
            return env->NewObjectA(intClass, intConID, &arg);
        }

        public void ExecuteCmdletAsync(CmdletDetails cmdLetDetails) { throw new NotImplementedException(); }
        public void getPublicFolderSize(CmdletDetails cmdLetDetails) { throw new NotImplementedException(); }
        public void executeCmdLets(CmdletDetails cmdLetDetails, _jobject* templateValues, _jobject* sourceListener, int index) { throw new NotImplementedException(); }
        public void executeArchiveCommand(_jobjectArray* mbxDNArray, _jobjectArray* columns, _jobjectArray* pipelineColumns, _jobject* nativeListener) { throw new NotImplementedException(); }
        public void getRoomDetails(_jobjectArray* jmbxarray, _jstring* serverParam, _jstring* serverVersion, _jobject* nativeListener, _jobjectArray* jcolumns) { throw new NotImplementedException(); }
        public void executeStatisticsCommand(_jstring* serverName, _jobjectArray* jmbxarray, _jobjectArray* jcolumns, _jobject* nativeListener) { throw new NotImplementedException(); }
        public void executeCreationCommand(_jstring* serverName, _jobjectArray* jmbxarray, _jobjectArray* jcolumns, _jobject* nativeListener) { throw new NotImplementedException(); }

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
            return newInteger(recordCount);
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
            return newInteger(recordCount);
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
            return sendMonitorRows(output);
        }

        /// <summary>
        /// Runs the monitoring command in the local EMS runspace. The rows go to the listener and
        /// the monitor list; returns a java.lang.Integer: the rows made.
        /// </summary>
        public _jobject* executeMonitorCommand()
        {
            Log(2, "Powershell::executeMonitorCommand starts");
            String status = null;
            return sendMonitorRows(runCommand(monitorCommand, "executeMonitorCommand", ref status, true));
        }

        private _jobject* sendMonitorRows(IEnumerable<PSObject> results)
        {
            int count = 0;
            foreach (PSObject pso in results)
            {
                _jobject* row = getRow(pso, colNames);
                UpdateJNIListener(nativeListener, row);
                AddJNIListValue(jmonitorDetails, row);
                env->DeleteLocalRef(row);
                count++;
            }
            return newInteger(count);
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

        public void GetPFAdminPermission(_jstring* serverName, _jstring* serverVersion, _jobjectArray* jcolumns, _jobject* nativeListener) { throw new NotImplementedException(); }
        public void GetPFClientPermission(_jstring* serverName, _jstring* serverVersion, _jobjectArray* jcolumns, _jobject* nativeListener) { throw new NotImplementedException(); }
        public void setCalendarpermission(_jstring* domain, _jstring* user, _jobjectArray* jmbxarray) { throw new NotImplementedException(); }
        public void setMbxPermission(_jstring* domain, _jstring* user, _jobjectArray* jserverArray, _jobjectArray* jmbxArray) { throw new NotImplementedException(); }
        public void assignRolePermission(_jstring* domain, _jstring* user) { throw new NotImplementedException(); }
        public void getMailboxPermission(_jstring* serverName, _jobjectArray* jmailboxEmailArray, _jobjectArray* jmailboxIdArray, _jobjectArray* jcolumns, _jobject* nativeListener) { throw new NotImplementedException(); }
        public void createTestUser(_jstring* serverName, _jstring* testUserName, _jstring* uPN, _jstring* password, _jstring* orgUnit) { throw new NotImplementedException(); }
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
