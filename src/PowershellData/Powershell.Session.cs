using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using msclr.interop;

namespace PowershellData
{
    public unsafe partial class Powershell
    {
        private String connectError;

        /// <summary>
        /// For the audit log searches: rows go to callBackList, carrying the mailbox UPNs of
        /// mailboxUpnList or selected by selObjColList.
        /// </summary>
        public Powershell(JNIEnv_* jniEnv, _jstring* serverName, _jstring* connectionUrl, _jobject* domainCredentials,
                          _jobject* mailboxUpnList, _jobjectArray* selObjColList, _jobject* nativeException, _jobject* callBackList)
        {
            this.initializeVariables(jniEnv, serverName, connectionUrl, domainCredentials, nativeException, callBackList, null, 0);
            this.jmailboxUpnList = mailboxUpnList;
            this.selObjColList = convertJsObjArrayToList(selObjColList);
            this.jCallBackList = callBackList;
            Log(2, "Powershell::Powershell Ends");
        }

        /// <summary>
        /// For monitoring: the command and its columns are kept for executeMonitorCommand.
        /// </summary>
        public Powershell(JNIEnv_* jniEnv, _jstring* serverName, _jstring* connectionUrl, _jobject* domainCredentials,
                          _jstring* jcommand, _jobjectArray* colList, _jobject* monitorList, _jobject* nativeException, _jobject* callbacklistener)
        {
            this.initializeVariables(jniEnv, serverName, connectionUrl, domainCredentials, nativeException, callbacklistener, null, 0);
            this.monitorCommand = ConvertJStringToCSString(jcommand);
            this.colNames = convertJsObjArrayToList(colList);
            this.jmonitorDetails = monitorList;
            Log(2, "Powershell::Powershell Ends");
        }

        /// <summary>
        /// For O365Powershell and InvokeCmd: runs commands on the PowerShell host that they hold,
        /// and makes their rows. It opens no session of its own. InvokeCmd's runspace is local, so
        /// its rows clear isRemoteShell.
        /// </summary>
        public Powershell(JNIEnv_* jniEnv, PowerShell remoteHost)
        {
            InitializeJNIIDs(jniEnv);
            this.isRemoteShell = true;
            this.PowerShellHost = remoteHost;
        }

        /// <summary>
        /// Reads the arguments and loads the server's session. A session that can't be opened is
        /// reported through nativeException here, and the jobs then run nothing.
        /// </summary>
        public void initializeVariables(JNIEnv_* jniEnv, _jstring* serverName, _jstring* connectionUrl, _jobject* domainCredentials,
                                        _jobject* nativeException, _jobject* nativeListener, _jstring* emsSnapIn, byte createSession)
        {
            InitializeJNIIDs(jniEnv);
            Log(2, "Powershell::Powershell begins");
            setErrorObject(nativeException);
            this.nativeListener = nativeListener;
            this.ServerName = ConvertJStringToCSString(serverName);
            this.connectionUrl = ConvertJStringToCSString(connectionUrl);
            this.snapIn = ConvertJStringToCSString(emsSnapIn);
            this.isEmsAvailable = !String.IsNullOrEmpty(this.snapIn);
            this.createSession = createSession != 0;
            this.reloadOnException = true;
            try
            {
                setCredentials(jniEnv, domainCredentials);
                loadRunSpace();
            }
            catch (Exception e)
            {
                Log(2, "Powershell::initializeVariables exception: " + e.Message);
                connectError = e.Message;
                isRunSpaceLoaded = false;
            }
            if (!isRunSpaceLoaded)
            {
                FillError(ServerName, "ERROR", "CONNECTION_FAILED", "PowerShell", "Connection",
                          connectError ?? "Unable to open a PowerShell session to " + ServerName);
            }
        }

        public void setCredentials(JNIEnv_* jniEnv, _jobject* domainCredentials)
        {
            Credential = GetJNICredential(domainCredentials);
            isCredRcvd = Credential != null;
            UserName = isCredRcvd ? Credential.UserName : "";
            Log(2, "Powershell::setCredentials user: " + UserName);
        }

        /// <summary>
        /// Opens a runspace with the Exchange snap-in and caches it for the server, unless
        /// createSession asks for a private one.
        /// </summary>
        public bool intializeLocalRunspace()
        {
            Log(2, "Powershell::intializeLocalRunspace starts with snap-in " + snapIn);
            RunspaceConfiguration runSpaceConfig = RunspaceConfiguration.Create();
            PSSnapInException snapInException;
            runSpaceConfig.AddPSSnapIn(snapIn, out snapInException);
            if (snapInException != null)
            {
                Log(2, "Powershell::intializeLocalRunspace " + snapInException.Message);
                connectError = snapInException.Message;
                return false;
            }
            runSpace = RunspaceFactory.CreateRunspace(runSpaceConfig);
            runSpace.Open();
            isRemoteShell = false;
            cacheRunSpace();
            Log(2, "Powershell::intializeLocalRunspace ends");
            return true;
        }

        /// <summary>
        /// Opens a remote session at connectionUri and imports it, as MailboxPerm does. A failure
        /// clears gotpowershellConnection, so prepareRemotePowerShell tries the next form.
        /// </summary>
        public void connectRemotePowerShell(Uri connectionUri, String authentication)
        {
            try
            {
                Log(2, "Powershell::connectRemotePowerShell " + connectionUri + " with " + authentication);
                isRemoteShell = true;
                runSpace = RunspaceFactory.CreateRunspace();
                runSpace.Open();
                PowerShellHost = PowerShell.Create();
                PowerShellHost.Runspace = runSpace;
                importRemoteSession(connectionUri, Credential, authentication, false);
                cacheRunSpace();
            }
            catch (Exception e)
            {
                Log(2, "Powershell::connectRemotePowerShell exception: " + e.Message);
                connectError = e.Message;
                gotpowershellConnection = false;
                PowerShellHost?.Dispose();
                PowerShellHost = null;
                runSpace?.Dispose();
                runSpace = null;
            }
        }

        /// <summary>
        /// Opens a session of the Microsoft.Exchange configuration at connectionUri in PowerShellHost
        /// and imports it as $session. It throws with the error when no session opens.
        /// allowRedirection is for Exchange Online.
        /// </summary>
        internal void importRemoteSession(Uri connectionUri, PSCredential credential, String authentication, bool allowRedirection)
        {
            PSCommand cmd = new PSCommand();
            cmd.AddCommand("New-PSSession");
            cmd.AddParameter("ConfigurationName", "Microsoft.Exchange");
            cmd.AddParameter("ConnectionUri", connectionUri);
            if (credential != null)
            {
                cmd.AddParameter("Credential", credential);
            }
            cmd.AddParameter("Authentication", authentication);
            if (allowRedirection)
            {
                cmd.AddParameter("AllowRedirection");
            }
            PowerShellHost.Commands = cmd;
            Collection<PSSession> sessions = PowerShellHost.Invoke<PSSession>();
            String errMsg = null;
            readError("connectRemotePowerShell", ref errMsg);
            if (sessions.Count != 1)
            {
                throw new Exception(errMsg ?? "Unexpected number of Remote Runspace connections returned.");
            }
            cmd = new PSCommand();
            cmd.AddCommand("Set-Variable").AddParameter("Name", "session").AddParameter("Value", sessions[0]);
            PowerShellHost.Commands = cmd;
            PowerShellHost.Invoke();
            cmd = new PSCommand();
            cmd.AddScript("Import-PSSession -Session $session -AllowClobber");
            PowerShellHost.Commands = cmd;
            PowerShellHost.Invoke();
            readError("connectRemotePowerShell", ref errMsg);
        }

        private void cacheRunSpace()
        {
            runSpaceHash = new Hashtable();
            runSpaceHash.Add("runspace", runSpace);
            runSpaceHash.Add("powershell", PowerShellHost);
            runSpaceHash.Add("isRemoteShell", isRemoteShell);
            runSpaceHash.Add("userName", UserName);
            runSpaceHash.Add("cachedTime", DateTime.Now);
            if (!createSession)
            {
                RunSpaceCache.addRunSpaceHash(ServerName, runSpaceHash);
            }
        }

        /// <summary>
        /// Runs the command and hands each output object to the listener as a row of the columns.
        /// </summary>
        public void executeCommand(_jstring* command, _jobjectArray* columns, _jobject* nativeListener)
        {
            Log(2, "Powershell::executeCommand starts");
            sendRows(runCommand(ConvertJStringToCSString(command), "executeCommand"), columns, nativeListener, null);
            Log(2, "Powershell::executeCommand ends");
        }

        /// <summary>
        /// Runs the command and returns its output as a java.util.ArrayList of rows.
        /// </summary>
        public _jobject* executeCommand(_jstring* command, _jobjectArray* columns)
        {
            Log(2, "Powershell::executeCommand list starts");
            _jobject* list = NewJNIList();
            sendRows(runCommand(ConvertJStringToCSString(command), "executeCommand"), columns, null, list);
            return list;
        }

        /// <summary>
        /// Makes a row of the columns from each object and hands it to the listener, or adds it to
        /// the list when there is no listener.
        /// </summary>
        internal void sendRows(Collection<PSObject> results, _jobjectArray* columns, _jobject* listener, _jobject* list)
        {
            sendRows(results, convertJsObjArrayToList(columns), listener, list);
        }

        private void sendRows(Collection<PSObject> results, List<String> columnNames, _jobject* listener, _jobject* list)
        {
            foreach (PSObject pso in results)
            {
                _jobject* row = getRow(pso, columnNames);
                if (listener != null)
                {
                    UpdateJNIListener(listener, row);
                }
                else
                {
                    AddJNIListValue(list, row);
                }
                Module1.DeleteLocalRef(env, row);
            }
        }

        /// <summary>
        /// Runs a Set- command and returns "success", or the error text.
        /// </summary>
        public _jstring* executeSetCommand(_jstring* jcommand)
        {
            Log(2, "Powershell::executeSetCommand starts");
            String status = "success";
            runCommand(ConvertJStringToCSString(jcommand), "executeSetCommand", ref status);
            return ConvertCSStringToJString(status);
        }

        private Collection<PSObject> runCommand(String command, String method)
        {
            String status = null;
            return runCommand(command, method, ref status);
        }

        /// <summary>
        /// Runs the command in the loaded session. Any error is logged, reported through
        /// nativeException and left in status. isMonitoring keeps the command text out of the log.
        /// </summary>
        private Collection<PSObject> runCommand(String command, String method, ref String status, bool isMonitoring = false)
        {
            String errMsg = null;
            Collection<PSObject> results = new Collection<PSObject>();
            if (!isRunSpaceLoaded)
            {
                errMsg = connectError ?? "No PowerShell session for " + ServerName;
            }
            else
            {
                try
                {
                    results = executeCommand(command, method, ref errMsg, isMonitoring);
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
            if (errMsg != null)
            {
                status = errMsg;
            }
            return results;
        }

        /// <summary>
        /// A java.util.Hashtable of each column to its value as text: "" when the object lacks it,
        /// and "a;b;" for a multi-valued property.
        /// </summary>
        public _jobject* getRow(PSObject pso, List<String> columns)
        {
            _jobject* row = NewJNIHashtable();
            marshal_context context = new marshal_context();
            foreach (String column in columns)
            {
                PSPropertyInfo property = pso.Properties[column];
                Object value = property == null ? null : property.Value;
                String text = "";
                if (isRemoteShell ? value is PSObject && ((PSObject)value).BaseObject is ArrayList : value is ICollection)
                {
                    text = getMultiValuedStr(pso, column) ?? "";
                }
                else if (value != null)
                {
                    text = value.ToString();
                }
                PutJNIHashValue(row, text, context.Marshal_AsSByte(column));
            }
            context.Dispose();
            return row;
        }
    }
}
