using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Management.Automation;
using msclr.interop;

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

    // The WMI jobs (P26-P29), each in the runspace cached under the name that Java gives.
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
            colNames = convertJsObjArrayToList(jcolumnList);
            List<String> drives = convertJsObjArrayToList(jdrivesName).ConvertAll(drive => "DriveLetter = '" + drive + "'");
            if (drives.Count > 0)
            {
                String filter = EscapeString(String.Join(" OR ", drives), "'");
                sendRows(getWmiObject(serverName, "Win32_Volume -Filter '" + filter + "'", "getVolume"), volumes, serverName);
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
                foreach (PSObject pso in getWmiObject(serverName, "Win32_OperatingSystem", "getCulture"))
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
        /// $Credential. Each output object becomes a row of its properties, sent to the listener
        /// and added to monitorList.
        /// </summary>
        public void getCPUDetails(_jstring* serverName, _jobject* monitorList, _jstring* script)
        {
            Log(2, "InvokeCmd::getCPUDetails starts");
            String server = ConvertJStringToCSString(serverName);
            sendRows(runScript(server, ConvertJStringToCSString(script), "getCPUDetails"), monitorList, server);
            Log(2, "InvokeCmd::getCPUDetails ends");
        }

        /// <summary>
        /// The memory figures (in KB) of the server's operating system, as a row sent to the
        /// listener and added to monitorList.
        /// </summary>
        public void getMemoryDetails(_jstring* serverName, _jobject* monitorList)
        {
            Log(2, "InvokeCmd::getMemoryDetails starts");
            String server = ConvertJStringToCSString(serverName);
            colNames = new List<String> { "TotalVisibleMemorySize", "FreePhysicalMemory", "TotalVirtualMemorySize", "FreeVirtualMemory" };
            sendRows(getWmiObject(server, "Win32_OperatingSystem", "getMemoryDetails"), monitorList, server);
            Log(2, "InvokeCmd::getMemoryDetails ends");
        }

        private Collection<PSObject> getWmiObject(String serverName, String arguments, String method)
        {
            return runScript(serverName, "Get-WmiObject -Class " + arguments + " -ComputerName $ComputerName" + (isCredRcvd ? " -Credential $Credential" : ""), method);
        }

        /// <summary>
        /// Runs the script in the runspace, with the server in $ComputerName and the credential in
        /// $Credential. A failure reinitialises the runspace once and runs the script again; a
        /// failure after that is logged and reported.
        /// </summary>
        private Collection<PSObject> runScript(String serverName, String script, String method)
        {
            Collection<PSObject> results = new Collection<PSObject>();
            String errMsg = null;
            try
            {
                if (!gotrunSpace)
                {
                    throw new Exception("Unable to open the runspace " + runSpaceName);
                }
                ps.Streams.ClearStreams();
                ps.Runspace.SessionStateProxy.SetVariable("ComputerName", serverName);
                ps.Runspace.SessionStateProxy.SetVariable("Credential", creds);
                ps.Commands = new PSCommand().AddScript(script);
                results = ps.Invoke();
                foreach (ErrorRecord error in ps.Streams.Error)
                {
                    errMsg += error.ToString();
                }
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
                return runScript(serverName, script, method);
            }
            if (errMsg != null)
            {
                Log(2, "InvokeCmd::" + method + " exception: " + errMsg);
                FillError(serverName, "ERROR", "COMMAND_FAILED", "PowerShell", "Command", errMsg);
            }
            return results;
        }

        /// <summary>
        /// Adds a row of each object to the list, and hands it to the listener when there is one.
        /// </summary>
        private void sendRows(Collection<PSObject> results, _jobject* list, String serverName)
        {
            try
            {
                foreach (PSObject pso in results)
                {
                    _jobject* row = getRow(pso);
                    if (nativeListener != null)
                    {
                        UpdateJNIListener(nativeListener, row);
                    }
                    AddJNIListValue(list, row);
                    Module1.DeleteLocalRef(env, row);
                }
            }
            catch (Exception e)
            {
                Log(2, "InvokeCmd::sendRows exception: " + e.Message);
                FillError(serverName, "ERROR", "COMMAND_FAILED", "PowerShell", "Command", e.Message);
            }
        }

        /// <summary>
        /// A java.util.Hashtable of colNames, or of all the object's properties when there are none,
        /// to their text: "" when missing, "a;b;" when multi-valued.
        /// </summary>
        private _jobject* getRow(PSObject pso)
        {
            _jobject* row = NewJNIHashtable();
            marshal_context context = new marshal_context();
            foreach (String column in colNames ?? pso.Properties.Select(property => property.Name).ToList())
            {
                Object value = pso.Properties[column]?.Value;
                String text = "";
                if (value is ICollection)
                {
                    foreach (Object item in (ICollection)value)
                    {
                        text += item + ";";
                    }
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
