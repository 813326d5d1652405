/*
 * Keeps one remote PowerShell session per user name in a process-wide cache and tears it down on
 * request. The constructor sets up credentials, then looks up the user's cached entry and records
 * in useCachedRunSpace whether one exists. removeRunSpace acts only on that flag, and it drops the
 * entry whether teardown succeeds or throws. prepareRemotePowerShell tries a default endpoint and
 * tries a second endpoint only when the failure text says the tenant could not be resolved.
 * O365RunSpaceCache stores the entries in a static Hashtable guarded by one lock object.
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
    public unsafe partial class O365Powershell : CommonUtil
    {
        private String userNameFinal;
        private Hashtable runSpaceHash;
        private PSCredential creds;
        private PowerShell ps;
        private Runspace runSpace;

        private List<String> colNames;

        private bool isCredRcvd;
        /// <summary>
        /// Set once in the constructor from whether the cache held an entry for userNameFinal;
        /// removeRunSpace does nothing while it is false.
        /// </summary>
        private bool useCachedRunSpace;
        private bool reloadOnException;
        /// <summary>
        /// Failure text read by prepareRemotePowerShell after the first connection attempt to
        /// decide whether to retry on the second endpoint.
        /// </summary>
        private String errMessage;

        public O365Powershell(JNIEnv_* jniEnv, _jobject* domainCredentials, _jobject* nativeException)
        {
            marshal_context context = new marshal_context();
            InitializeJNIIDs(jniEnv);

            userNameFinal = "";

            this.reloadOnException = true;

            Log(2, "O365Powershell::O365Powershell begins");

            setErrorObject(nativeException);
            // Must run before the cache lookup below, because the lookup is keyed by
            // userNameFinal, which starts out empty.
            setCredentials(jniEnv, domainCredentials, context);

            runSpaceHash = O365RunSpaceCache.getRunspaceHash(userNameFinal);
            if (runSpaceHash == null)
            {
                Log(2, "O365Powershell No runSpaceHash");
                useCachedRunSpace = false;
            }
            else
            {
                Log(2, "O365Powershell got runSpaceHash");
                useCachedRunSpace = true;
            }

            // Native strings marshalled through this context stay valid only until it is disposed,
            // so it is released only after setCredentials has used them.
            context.Dispose();

            Log(2, "O365Powershell::O365Powershell ends");
        }

        public void removeRunSpace()
        {
            PSCommand cmd = null;

            if (useCachedRunSpace)
            {
                try
                {
                    // The script below refers to $session, which exists only inside this cached
                    // PowerShell instance, so it has to run on that instance.
                    ps = (PowerShell)runSpaceHash["powershell"];

                    cmd = new PSCommand();
                    cmd.AddScript("Remove-PSSession $session");
                    cmd.Commands.Add("Out-String");
                    ps.Commands = cmd;
                    ps.Invoke();

                    // Errors from Remove-PSSession are only logged; teardown goes on regardless.
                    readError("removeRunSpace");

                    if (runSpace != null)
                    {
                        Log(2, "O365Powershell::Going to dispose runspace for user: " + userNameFinal);
                        runSpace.Close();
                        runSpace.Dispose();
                        runSpace = null;
                        Log(2, "O365Powershell::Session removed, runspace disposed for user:" + userNameFinal);

                    }
                    if (ps != null)
                    {
                        ps.Dispose();
                        ps = null;
                        Log(2, "O365Powershell::Session removed, powershell object disposed for user:" + userNameFinal);
                    }

                    // The entry is removed last, after the objects it referenced have been
                    // disposed.
                    O365RunSpaceCache.removeRunSpaceHash(userNameFinal);

                }
                catch (Exception)
                {
                    // Any failure still disposes the host and drops the cache entry, so the same
                    // broken session is not found by a later lookup for this user.
                    ps?.Dispose();
                    ps = null;
                    O365RunSpaceCache.removeRunSpaceHash(userNameFinal);
                }
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool prepareRemotePowerShell()
        {
            bool isRemoteConnected = true;
            Uri connectionUri = null;
            Uri connectionUriChinaCloud = null;
            // Cleared first so that the Contains check below sees only what this call's first
            // attempt wrote.
            errMessage = "";
            try
            {
                connectionUri = new Uri("https://outlook.office365.com/powershell-liveid/");
                Log(2, "O365Powershell::prepareRemotePowerShell starts with default connectionUri" + connectionUri);
                isRemoteConnected = connectRemotePowerShell(connectionUri, 0);
                // The retry happens only for this one error text; any other failure returns false
                // at once. The true assigned next is overwritten by the second attempt's result.
                if (!isRemoteConnected && errMessage.Contains("Failed to resolve tenant name from SMTP address"))
                {
                    isRemoteConnected = true;
                    connectionUriChinaCloud = new Uri("https://partner.outlook.cn/PowerShell-liveid/");
                    Log(2, "O365Powershell::retrying with changed connectionUri" + connectionUriChinaCloud);
                    isRemoteConnected = connectRemotePowerShell(connectionUriChinaCloud, 1);
                }
            }
            catch (Exception e)
            {
                Log(2, "O365Powershell::prepareRemotePowerShell exception" + e.Message);
                isRemoteConnected = false;
            }
            return isRemoteConnected;
        }
        
        public void readError(String method)
        {
            // ReadAll drains the error stream, so each record is logged once; the other streams
            // are left as they are.
            foreach (ErrorRecord errorRecord in ps.Streams.Error.ReadAll())
            {
                Log(1, "Method: " + method + ", ERROR: " + errorRecord.Exception.Message);
            }
        }
    }
    
    public class O365RunSpaceCache : CommonUtil
    {
        public static object sysobj = new Object();
        /// <summary>
        /// Maps a user name to that user's Hashtable of session objects; the Hashtable indexer
        /// returns null for a missing key.
        /// </summary>
        public static Hashtable userRunSpaceHash = new Hashtable();

        public static Hashtable getRunspaceHash(String userName)
        {
            try
            {
                // Every access to userRunSpaceHash takes the sysobj lock, and Exit in finally
                // releases it even when the body throws.
                Monitor.Enter(sysobj);

                Hashtable result = (Hashtable)userRunSpaceHash[userName];
                return result;
            }
            catch (Exception)
            {
            }
            finally
            {
                Monitor.Exit(sysobj);
            }
            return null;
        }

        public static void addRunSpaceHash(String userName, Hashtable runSpaceHash)
        {
            try
            {
                Monitor.Enter(sysobj);

                // Hashtable.Add throws on a duplicate key; the empty catch swallows that, so an
                // existing entry for the same user is kept and the new one is dropped.
                userRunSpaceHash.Add(userName, runSpaceHash);
            }
            catch (Exception)
            {
            }
            finally
            {
                Monitor.Exit(sysobj);
            }
        }

        public static void removeRunSpaceHash(String userName)
        {
            try
            {
                Monitor.Enter(sysobj);

			    // Removing a key that is not present does nothing.
			    userRunSpaceHash.Remove(userName);
            }
            catch (Exception)
            {
            }
            finally
            {
                Monitor.Exit(sysobj);
            }
        }

    }
}
