/*
 * Runs PowerShell commands against a server, either through a remote session held in a PowerShell
 * host (isRemoteShell true) or through a local runspace where each command gets a new Pipeline.
 * Connections are shared across instances through RunSpaceCache, keyed by server name, unless
 * createSession is set; in that case the instance works only on its own fields. loadRunSpace
 * decides whether a cached entry can be reused by comparing the user name and the entry's age, and
 * otherwise rebuilds it through reintializeRunspace, which disposes before initializing again.
 * Commands go through executeCommand, which chooses exePowerShellCmd or exePipeLineCmd; errors are
 * gathered into an errMsg string by readError or readPipeLineError.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using msclr.interop;


namespace PowershellData
{
    public unsafe partial class Powershell : CommonUtil
    {
        /// <summary>
        /// Chooses the execution path: true sends commands through PowerShellHost, false sends them
        /// through a Pipeline created on the cached runspace.
        /// </summary>
        public bool isRemoteShell;
        protected String ServerName;
        protected String connectionUrl;
        protected String UserName;

        protected Hashtable runSpaceHash;
        protected PSCredential Credential;
        protected PowerShell PowerShellHost;
        protected Runspace runSpace;
        protected bool isCredRcvd;
        protected bool reloadOnException;
        protected bool gotpowershellConnection;
        protected _jstring* jorgId;
        protected Pipeline Pipeline;
        protected String snapIn;

        protected bool isEmsAvailable;
        protected bool isRunSpaceLoaded;
        /// <summary>
        /// When true, the shared RunSpaceCache entry is neither reused nor removed, and this
        /// instance's own runSpace and PowerShellHost are used.
        /// </summary>
        protected bool createSession;
        protected bool retryMailboxAudit;

        private String monitorCommand;
        private int recordCount;

        private String oldIdentity;

        private _jobject* clsTable;

        private List<String> oldValues;
        private List<String> commands;
        private List<String> colNames;
        private List<String> selObjColList;
        private _jobject* jCallBackList;
        private _jobject* nativeListener;
        private _jobject* jmailboxUpnList;

        private bool isOldIdentity;
        private bool isGathered;
        private int itr;
        private _jobject* mailboxUPNIdentity;
        private _jobject* jmonitorDetails;
        private CmdletDetails cmdLetDetails;
        private string newEndDate;

        public Powershell(JNIEnv_* jniEnv, _jstring* serverName, _jstring* connectionUrl,
                          _jobject* domainCredentials, byte createSession,
                          _jobject* nativeException, _jobject* nativeListener, _jstring* emsSnapIn)
        {
            this.initializeVariables(jniEnv, serverName, connectionUrl, domainCredentials, nativeException,
                                     nativeListener, emsSnapIn, createSession);
            // Logs the number of server entries currently held in the process-wide cache.
            Log(2, "TotalRunSpaces Opened - " + RunSpaceCache.serverRunSpaceHash.Count);
		    Log(2, "Powershell::Powershell Ends");
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool prepareRemotePowerShell()
        {
            Uri connectionUri = null;
            Uri connectionUriFinal = null;
            Uri connectionUriSp = null;
            Uri connectionUriSpFinal = null;
            // Each later attempt runs only if the flag is false after the previous one, and the
            // flag is set back to true before retrying, so the last attempt made decides the
            // result.
            gotpowershellConnection = true;
            try
            {
                Log(2, "Powershell::prepareRemotePowerShell starts with new default connectionUri");
                connectionUri = new Uri(connectionUrl);
				connectRemotePowerShell(connectionUri, "Kerberos");
                if (!gotpowershellConnection)
                {
					gotpowershellConnection = true;
					
                    Log(2, "Powershell::prepareRemotePowerShell starts for formed connectionUri");
                    connectionUriFinal = new Uri("http://" + ServerName + "/powershell?serializationLevel=Full");
                    connectRemotePowerShell(connectionUriFinal, "Kerberos");
                }
                if (!gotpowershellConnection)
                {
					gotpowershellConnection = true;
					
                    Log(2, "Powershell::prepareRemotePowerShell starts for CredSSP authentication with default connectionUri");
                    connectionUriSpFinal = new Uri(connectionUrl);
                    connectRemotePowerShell(connectionUriSpFinal, "CredSSP");
                }
                if (!gotpowershellConnection)
                {
					gotpowershellConnection = true;
					
                    Log(2, "Powershell::prepareRemotePowerShell starts for CredSSP authentication with formed connectionUri");
                    connectionUriSp = new Uri("http://" + ServerName + "/powershell?serializationLevel=Full");
                    connectRemotePowerShell(connectionUriSp, "CredSSP");
                }
            }
            catch (Exception e)
            {
                // A malformed URL, or anything else that throws, ends all attempts and reports
                // failure.
                gotpowershellConnection = false;
                Log(2, "Powershell::prepareRemotePowerShell() exception: " + e.Message);
            }

            return gotpowershellConnection;
        }
        
        /// <summary>
        /// Unlike the overload with isMonitoring, this one does not clear the host streams before
        /// running, although readError still clears them afterwards on the remote path.
        /// </summary>
        public Collection<PSObject> executeCommand(String command, String method, ref String errMsg)
        {
            Collection<PSObject> results = null;

            if (isRemoteShell)
            {
                results = exePowerShellCmd(command, method, ref errMsg, false);
            }
            else
            {
                results = exePipeLineCmd(command, method, ref errMsg, false);
            }
            return results;
        }


        public Collection<PSObject> executeCommand(String command, String method, ref String errMsg, [MarshalAs(UnmanagedType.U1)]bool isMonitoring)
        {
            Collection<PSObject> results = null;

            // Clearing first keeps output or errors left by an earlier command out of this
            // command's results; on the local path this does nothing.
            clearStreams();
            if (isRemoteShell)
            {
                results = exePowerShellCmd(command, method, ref errMsg, isMonitoring);
            }
            else
            {
                results = exePipeLineCmd(command, method, ref errMsg, isMonitoring);
            }

            return results;
        }

        public void executeCommand(_jstring* command, _jobjectArray* columns, _jobject* nativeListener, _jobjectArray* deviceId)
        {
            String sCommand = null;
            String deviceIdCmd = " ";

            Log(2, "Powershell::executeCommand-Sync device method starts");

            marshal_context context = new marshal_context();

            // With an empty array the loop never runs and no command is sent.
            int len = env->GetArrayLength((_jarray*)deviceId);

            for (int i = 0; i < len; i++)
            {
                _jstring* jsDeviceId = (_jstring*)(env->GetObjectArrayElement(deviceId, i));
                // Each device id becomes a separate command: the id is escaped for single quotes
                // and wrapped in them, so a command "Get-X -Identity " with id abc becomes "Get-X
                // -Identity 'abc'".
                deviceIdCmd = ConvertJStringToCSString(jsDeviceId);
                if (jsDeviceId != null)
                    env->DeleteLocalRef((_jobject*)jsDeviceId);

                deviceIdCmd = EscapeString(deviceIdCmd, "'");

                sCommand = ConvertJStringToCSString(command) + "'" + deviceIdCmd + "'";
                sbyte* s_Command = context.Marshal_AsSByte(sCommand);

                // The rebuilt command goes back to Java as a new string so the overload that takes
                // a Java command can run it; its local reference is freed right after the call.
                _jstring* jsCommand = env->NewStringUTF(s_Command);
                this.executeCommand(jsCommand, columns, nativeListener);
                env->DeleteLocalRef((_jobject*)jsCommand);
            }
            // Marshalled strings from every iteration stay alive until here, because the context
            // is disposed only after the loop.
            context.Dispose();
        }


        public void disposerunspace(String serverName)
        {
            String cmd = null;
            PSCommand cmd1 = null;
            try
            {
                Log(2, "Going to dispose session for server " + serverName);
                // In shared mode the objects to dispose come from the cache entry for serverName,
                // not from this instance's fields. If no entry exists, the indexer call throws,
                // the catch below logs it and nothing is disposed.
                if (!createSession)
                {
                    runSpaceHash = RunSpaceCache.getRunspaceHash(serverName);

                    PowerShellHost = (PowerShell)runSpaceHash["powershell"];
                    runSpace = (Runspace)runSpaceHash["runspace"];
                }

                if (isRemoteShell)
                {
                    cmd1 = new PSCommand();
                    cmd = "Remove-PSSession $session";
                    Log(2, "Remove session: " + cmd);
                    // The remote session is removed while the host that holds $session is still
                    // open, that is, before the runspace and the host are disposed below.
                    cmd1.AddScript(cmd);
                    PowerShellHost.Commands = cmd1;
                    PowerShellHost.Invoke();
                    String errMsg = null;
                    readError("disposerunspace", ref errMsg);
                }

                if (runSpace != null)
                {
                    Log(2, "Powershell::Going to dispose runspace for server: " + serverName);
                    runSpace.Close();
                    runSpace.Dispose();
                    runSpace = null;
                    Log(2, "Powershell::Session removed, runspace disposed for server:" + serverName);
                }

                if (PowerShellHost != null)
                {
                    PowerShellHost.Dispose();
                    PowerShellHost = null;
                    Log(2, "Powershell::Session removed, powershell object disposed for server:" + serverName);
                }

                if (Pipeline != null)
                {
                    Pipeline.Dispose();
                    Pipeline = null;
                }

                // Only the shared entry is taken out of the cache; a private session
                // (createSession true) was never looked up there.
                if (!createSession)
                {
                    RunSpaceCache.removeRunSpaceHash(serverName);
                }
            }
            catch(Exception e)
            {
                Log(2, "Powershell::dispose exception" + e.Message);
            }
        }

        public void ExecuteSearchCmdletASync(CmdletDetails cmdLetDetails, String identity, String startDate, String endDate)
        {
            String command = null;
            PSDataCollection<PSObject> outputCollection = null;
            IAsyncResult async = null;
            PSCommand cmd = null;

            Log(1, "ExecuteSearchCmdletASync starts.. - " + identity);
            command = "";
            // Resets per-search state used while results arrive.
            isOldIdentity = false;
            recordCount = 0;
            try
            {
                cmd = new PSCommand();
                // An empty startDate selects the overload without a date range; otherwise
                // startDate and endDate are both passed to the command builder.
                if (startDate.Equals(""))
                {
                    command = cmdLetDetails.GetConstructedCommand(identity);
                    Log(1, "Command added: " + cmdLetDetails.GetConstructedCommand(identity));
                }
                else
                {
                    command = cmdLetDetails.GetConstructedCommand(identity, startDate, endDate);
                    Log(1, "Command added: " + cmdLetDetails.GetConstructedCommand(identity, startDate, endDate));
                }

                cmd.AddScript(command);
                PowerShellHost.Commands = cmd;

					String errMsg = null;
					// This runs before the search starts, so it drains errors left by earlier
					// commands, logs them and clears the streams.
					readError("ExecuteSearchCmdletASync", ref errMsg);

                outputCollection = new PSDataCollection<PSObject>();
                // Each result record is handed to the handler as soon as it is added, not
                // collected and returned.
                outputCollection.DataAdded += new EventHandler<DataAddedEventArgs>(outputCollection_MailboxAuditDataAdded);

                // Null input means the script reads no pipeline input; the output goes into
                // outputCollection, which raises DataAdded for each record.
                async = PowerShellHost.BeginInvoke<PSObject, PSObject>(null, outputCollection);

                while (!async.IsCompleted)
                {
                    // Polls once a second until the pipeline finishes, which blocks the calling
                    // thread for the whole search.
                    Thread.Sleep(1000); // just sleep while we wait
                }

                // EndInvoke rethrows errors that stopped the pipeline, and those reach the catch
                // blocks below.
                PowerShellHost.EndInvoke(async);

                Log(1, "ExecuteSearchCmdletASync Going to UnRegister data added event");
                // Removing a newly created delegate works because delegates compare equal when
                // they have the same target and method.
                outputCollection.DataAdded -= new EventHandler<DataAddedEventArgs>(outputCollection_MailboxAuditDataAdded);
                Log(1, "ExecuteSearchCmdletASync UnRegistered data added event");

                Log(1, "ExecuteSearchCmdletASync Ends..");
            }
            catch (OutOfMemoryException)
            {
                throw;
            }
            catch (MethodInvocationException)
            {
                throw;
            }
            catch (Exception e)
            {
                Log(2, "PowerShell::ExecuteCmdletSync() Exception Occured while running Command " + command);
                Log(2, "PowerShell::ExecuteCmdletSync() - Exception Occured " + e.StackTrace);
            }
        }

        public void readError(String method, ref String errMsg)
        {
            foreach (ErrorRecord errorRecord in PowerShellHost.Streams.Error.ReadAll())
            {
                String e = errorRecord.Exception.Message;
                Log(2, "Method: " + method + ", ERROR: " + e);
                // Messages are joined with no separator, so two errors "A" and "B" give "AB"; a
                // null errMsg acts as empty for the concatenation.
                errMsg += e;
            }
            // Clears all host streams, not just the error stream, once the errors have been read.
            clearStreams();
        }

        public Collection<PSObject> ExecuteCmdletSync(CmdletDetails cmdLetDetails, String parameterValue)
        {
            String command = null;
            Collection<PSObject> results = null;

            Log(1, "ExecuteCmdletSync starts..");
            try
            {
                // A null parameterValue builds the command with no parameter.
                if (parameterValue != null)
                {
                    command = cmdLetDetails.GetConstructedCommand(parameterValue);
                    Log(1, "Command added: " + command);
                }
                else
                {
                    command = cmdLetDetails.GetConstructedCommand();
                }

                String errMsg = null;
                // Goes through the overload that does not clear the streams first.
                results = executeCommand(command, "ExecuteCmdletSync", ref errMsg);

                Log(1, "ExecuteCmdletSync Ends..");
            }
            catch (OutOfMemoryException)
            {
                throw;
            }
            catch (MethodInvocationException)
            {
                throw;
            }
            catch (Exception e)
            {
                // Returns null after this logging, so callers cannot tell a swallowed failure from
                // a command that returned nothing.
                Log(2, "PowerShell::ExecuteCmdletSync() Exception Occured while running Command " +  cmdLetDetails.GetConstructedCommand(parameterValue));
                Log(2, "PowerShell::ExecuteCmdletSync() - Exception Occured " + e.StackTrace);
            }
            return results;
        }

        public void clearMemory(marshal_context context, Collection<PSObject> result1, Collection<PSObject> result2, _jobject* hashtableObj)
        {
            try
            {
                // Each resource is released in its own try block, so a failure on one does not
                // skip the others.
                try
                {
                    if (context!=null)
                    {
						context.Dispose();
                        context = null;
                    }
                }
                catch (Exception)
                {
                    context = null;
                }
                try
                {
                    if (result1 != null)
                    {
                        result1.Clear();
                    }
                }
                catch (Exception)
                {
                    result1 = null;
                }
                try
                {
                    if (result2 != null)
                    {
                        result2.Clear();
                    }
                }
                catch (Exception)
                {
                    result2 = null;
                }
                try
                {
                    if (hashtableObj != null)
                    {
                        // Frees the JNI local reference; the Java object is left alone.
                        env->DeleteLocalRef(hashtableObj);
                    }
                }
                catch (Exception)
                {
                    hashtableObj = null;
                }
            }
            catch (Exception e)
            {
                Log(2, "PowerShell::clearMemory() - Exception Occured " + e.StackTrace);
            }
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public bool intializeRunspace()
        {
            //Holder to check whether Exchange Snap In and Remote Connection are available
            this.isRunSpaceLoaded = false;

            // A local snap-in, when available, takes priority; the remote connection is tried only
            // without it, and the result of that single attempt decides isRunSpaceLoaded.
            if(this.isEmsAvailable)
            {
                if(this.intializeLocalRunspace())
                {
                    this.isRunSpaceLoaded = true;
                }
            }
            else
            {
                if(prepareRemotePowerShell())
                {
                    this.isRunSpaceLoaded = true;
                }
            }

            // In shared mode the execution path and host are taken from the cache entry for
            // ServerName, which this code expects to hold the keys "isRemoteShell" and, on the
            // remote path, "powershell".
            if (this.isRunSpaceLoaded && !createSession)
            {
                Log(1, "PowerShell::intializeRunspace() - createSession : " + createSession);
                runSpaceHash = RunSpaceCache.getRunspaceHash(this.ServerName);
                isRemoteShell = (bool)runSpaceHash["isRemoteShell"];
                if (isRemoteShell)
                {
                    PowerShellHost = (PowerShell)runSpaceHash["powershell"];
                }
            }
            return this.isRunSpaceLoaded;
        }

        /// <summary>
        /// Disposal comes first so that the shared entry for ServerName is removed before
        /// initialization looks for it again.
        /// </summary>
        public void reintializeRunspace()
        {
            Log(2, "PowerShell::reintializeRunspace() - Going to disposerunspace - createSession : " + createSession);
            disposerunspace(ServerName);
            intializeRunspace();
        }
        
        public Collection<PSObject> exePowerShellCmd(String command, String method, ref String errMsg, [MarshalAs(UnmanagedType.U1)]bool isMonitoring)
        {
            PSCommand cmd = null;

            Collection<PSObject> results = null;
            // isMonitoring only keeps the command text out of the log; execution is the same
            // either way.
            if (isMonitoring)
            {
                Log(1, "PowerShell command monitoring");
            }
            else
            {
                Log(1, "PowerShell command: " + command);
            }

            cmd = new PSCommand();
            cmd.AddScript(command);
            // Replaces the host's command list, so only this script runs on Invoke, in the same
            // session as every earlier command.
            PowerShellHost.Commands = cmd;
            results = PowerShellHost.Invoke();
            readError(method, ref errMsg);

            return results;
        }

        public Collection<PSObject> exePipeLineCmd(String command, String method, ref String errMsg, [MarshalAs(UnmanagedType.U1)]bool isMonitoring)
        {
            Collection<PSObject> results = null;

            if (isMonitoring)
            {
                Log(1, "PipeLine command monitoring");
            }
            else
            {
                Log(1, "PipeLine command: " + command);
            }
            // A new pipeline on the cached runspace is made for every command. This path reads
            // runSpaceHash, so it depends on a cache entry having been loaded.
            Pipeline = ((Runspace)runSpaceHash["runspace"]).CreatePipeline();
            try
            {
                Pipeline.Commands.AddScript(command);
                results = Pipeline.Invoke();

                // Must run before the finally block, because it reads errors from the Pipeline
                // field that the finally block disposes and sets to null.
                readPipeLineError(method, ref errMsg);
            }
            finally
            {
                // The pipeline is disposed even when Invoke throws; the exception then reaches the
                // caller.
                if (Pipeline != null)
                {
                    Pipeline.Dispose();
                    Pipeline = null;
                }
            }

            return results;
        }
        
		public void readPipeLineError(String method, ref String errMsg)
        {
            if (Pipeline.Error != null)
            {
                if (Pipeline.Error.Count > 0)
                {
                    // ReadToEnd drains the error reader, so each record is reported once; text is
                    // appended with no separator, as in readError.
                    foreach (object errorRecord in Pipeline.Error.ReadToEnd())
                    {
                        Log(2, "Method: " + method + ", ERROR: " + errorRecord.ToString());
                        errMsg += errorRecord.ToString();
                    }
                }
            }
        }

        public void loadRunSpace()
        {
            DateTime cachedTime;
            DateTime currentTime;
            String userName;

            Log(2, "TotalRunSpaces Opened - " + RunSpaceCache.serverRunSpaceHash.Count);

            runSpaceHash = RunSpaceCache.getRunspaceHash(ServerName);
            // A missing entry, or a request for a private session, goes straight to a new
            // initialization without looking at the cached user or age.
            if (runSpaceHash == null || createSession)
            {
                Log(2, "PowerShell No runSpaceHash for server: " + ServerName);
                isRunSpaceLoaded = false;
                intializeRunspace();
            }
            else
            {
                Log(2, "PowerShell got runSpaceHash for server: " + ServerName);
                // The cached user name and mode describe whoever created the entry; these checks
                // decide whether this caller may reuse it.
                userName = (String)runSpaceHash["userName"];
                isRemoteShell = (bool)runSpaceHash["isRemoteShell"];

                cachedTime = (DateTime)runSpaceHash["cachedTime"];
                currentTime = DateTime.Now;
                TimeSpan minutes = (currentTime - cachedTime);
                Log(1, "Total Number of days: " + minutes.TotalDays);
            
                // Reuse without credentials: no cached user and an empty UserName. Any other
                // mismatch, including a cached null with a non-empty UserName, forces a rebuild.
                if (userName == null && UserName.Equals(""))
                {
                    Log(2, "PowerShell going to use old since credentials is null for server: " + ServerName);
                    isRunSpaceLoaded = true;
                }
                else if (!UserName.Equals(userName))
                {
                    Log(2, "PowerShell New User for server: " + ServerName);
                    isRunSpaceLoaded = false;
                    reintializeRunspace();
                }
                else
                {
                    Log(2, "PowerShell going to use old for server: " + ServerName);
                    isRunSpaceLoaded = true;
                }

                // Age limits differ by mode: a local runspace is rebuilt after more than one day
                // and a remote one after more than two. For an entry cached 36 hours ago
                // (TotalDays 1.5), a local runspace is rebuilt and a remote one is kept.
                if (!isRemoteShell)
                {
                    minutes = (currentTime - cachedTime);
                    if (minutes.TotalDays > 1)
                    {
                        Log(2, "This runspace is opened from more than one day so going to dispose it: " + ServerName);
                        isRunSpaceLoaded = false;
                        reintializeRunspace();
                    }
                }

                if (isRemoteShell)
                {
                    minutes = (currentTime - cachedTime);

                    if (minutes.TotalDays > 2)
                    {
                        Log(2, "This remote runspace is open for more than two days. So going to dispose it : " + ServerName);
                        isRunSpaceLoaded = false;
                        reintializeRunspace();
                    }
                }
            }

            // Re-reads mode and host from the cache for shared use, since an earlier rebuild may
            // have replaced the entry; runSpaceHash must hold a cache entry by this point.
            if (this.isRunSpaceLoaded && !createSession)
            {
                Log(1, "PowerShell::loadRunSpace() - createSession : " + createSession);
                isRemoteShell = (bool)runSpaceHash["isRemoteShell"];
                if (isRemoteShell)
                {
   		            PowerShellHost = (PowerShell)runSpaceHash["powershell"];
                }
            }
        }
        
        public String getMultiValuedStr(PSObject pso, String propertyName)
        {
            String str = null;
            PSObject innerObj = null;
            ICollection properties = null;
            ArrayList ar = null;
            // Remote results come back wrapped: the property value is a PSObject whose base object
            // is an ArrayList. Locally the value is the collection itself.
            if (this.isRemoteShell)
            {
                innerObj = (PSObject)pso.Properties[propertyName].Value;
                if (innerObj != null)
                {
                    ar = (ArrayList)innerObj.BaseObject;
                    foreach (Object o in ar)
                    {
                        // Each item is followed by a semicolon, so ["a", "b"] gives "a;b;". A null
                        // value or an empty collection leaves str null.
                        str += o.ToString() + ";";
                    }
                }
            }
            else
            {
                properties = (ICollection)pso.Properties[propertyName].Value;
                if (properties == null)
                {
                    return null;
                }
                foreach (Object a in properties)
                {
                    str += a.ToString() + ";";
                }
            }
            return str;
        }

        public void clearStreams()
        {
            // Local pipelines are disposed after each command, so only the remote host keeps
            // streams that need clearing.
            if (this.isRemoteShell)
            {
                PowerShellHost.Streams.ClearStreams();
            }
        }
        
    }

    public class RunSpaceCache : CommonUtil
    {

        /// <summary>
        /// Every access to serverRunSpaceHash locks on this one object, so all lookups, additions
        /// and removals across instances happen one at a time.
        /// </summary>
        public static object obj = new Object();
        /// <summary>
        /// Maps a server name to a Hashtable holding that server's session objects and metadata
        /// under the keys read above ("powershell", "runspace", "isRemoteShell", "userName",
        /// "cachedTime").
        /// </summary>
        public static Hashtable serverRunSpaceHash = new Hashtable();

        public static Hashtable getRunspaceHash(String serverName)
        {
            try
            {
                Monitor.Enter(obj);

                // The Hashtable indexer returns null for a missing server. A null key throws, and
                // the empty catch turns that into a null result as well.
                Hashtable result = (Hashtable)serverRunSpaceHash[serverName];
                return result;
            }
            catch (Exception)
            {
            }
            finally
            {
                Monitor.Exit(obj);
            }
            return null;
        }

        public static void addRunSpaceHash(String serverName, Hashtable runSpaceHash)
        {
            try
            {
                Monitor.Enter(obj);
                // A duplicate server name makes Add throw, and that is swallowed, so the first
                // entry stays in place and the new one is not stored.
                serverRunSpaceHash.Add(serverName, runSpaceHash);
            }
            catch (Exception)
            {
            }
            finally
            {
                Monitor.Exit(obj);
            }
        }

        public static void removeRunSpaceHash(String serverName)
        {
            try
            {
                Monitor.Enter(obj);
			    // Removing an absent server name does nothing; the lock is still released in
			    // finally.
			    serverRunSpaceHash.Remove(serverName);
            }
            catch (Exception)
            {
            }
            finally
            {
                Monitor.Exit(obj);
            }
        }

    }
}
