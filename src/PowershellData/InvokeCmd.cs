/*
 * Manages PowerShell runspaces for callers reached through JNI and shares them across instances by
 * name. Each named session is a Hashtable holding an opened Runspace under "runspace" and a
 * PowerShell bound to it under "powershell", stored in the static RunSpaceCacheInv map.
 * configureRunspace reuses a cached session or creates and caches a new one, disposerunSpace
 * closes it and removes it, and reintializeRunspace calls them in that order to rebuild a session.
 * All cache access locks RunSpaceCacheInv.obj, and because Monitor is reentrant the cache helpers
 * can be called while configureRunspace already holds it.
 */
using System;
using System.Security.Principal;
using System.Collections;
using System.Management;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Microsoft.PowerShell;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace PowershellData
{
	public partial class InvokeCmd : CommonUtil
	{
		private string userNameFinal;
		private PowerShell ps;
		private Runspace runSpace;
        private List<String> colNames;
        private bool isCredRcvd = false;
		private unsafe _jobject* nativeListener;
		private bool gotrunSpace;
		PSCredential creds;
        /// <summary>
        /// Cache key read by disposerunSpace and reintializeRunspace, which take no name argument.
        /// </summary>
        string runSpaceName;
        Hashtable runSpaceHash;
        bool reloadOnException;

		public unsafe InvokeCmd(
			JNIEnv_* jniEnv,
            _jobject* domainCredentials,
            _jobject* nativeException,
            _jobject* nativeListener,
            _jstring* runSpaceName
        )
        {
			InitializeJNIIDs(jniEnv);
			Log(2, "InvokeCmd::InvokeCmd begins");
			this.nativeListener = nativeListener; 
            setErrorObject(nativeException);
			initializeRunspace(
                jniEnv, 
                domainCredentials, 
                runSpaceName
            );
			Log(2, "InvokeCmd::InvokeCmd ends");
        }
		/// <summary>
		/// Sets up only the JNI IDs; no runspace, listener or error object is attached.
		/// </summary>
		public unsafe InvokeCmd(JNIEnv_* jniEnv)
		{
			InitializeJNIIDs(jniEnv); 
            Log(2, "InvokeCmd::InvokeCmd begins");
			Log(2, "InvokeCmd::InvokeCmd ends");
		}

		public void disposerunSpace() 
		{
            try
            {
                // Reloads ps and runSpace from the cache so that the stored session is the one
                // disposed; when there is no entry, whatever the fields already hold is disposed.
                runSpaceHash = RunSpaceCacheInv.getRunspaceHash(runSpaceName);

                if (runSpaceHash != null)
                {
                    ps = (PowerShell)runSpaceHash["powershell"];
                    runSpace = (Runspace)runSpaceHash["runspace"];
                }

                if (runSpace != null)
                {
                    // Close precedes Dispose, and nulling the fields after removal leaves a
                    // repeated call with nothing to dispose.
                    runSpace.Close();
					runSpace.Dispose();
                    runSpace = null;
                    Log(2, "InvokeCmd::initializeRunspace Session removed, runspace disposed for :" + runSpaceName);
                }

                if (ps != null)
                {
                    ps.Dispose();
                    ps = null;
                    Log(2, "InvokeCmd::initializeRunspace Session removed, powershell object disposed for :" + runSpaceName);
                }
                // Runs even when nothing was found, and Hashtable.Remove ignores a missing key.
                RunSpaceCacheInv.removeRunSpaceHash(runSpaceName);
			}
			catch(Exception e)
			{
				// Failures are logged and swallowed, and if Close or Dispose throws, the cache
				// entry is left in place.
				Log(2, "Powershell::dispose exception" + e.Message);
				Log(1, "Powershell::dispose exception" + e.StackTrace);
			}
        }
 
        /// <summary>
        /// The parameter shadows the field, so the lookup and any new entry use the argument, while
        /// the exception path's disposerunSpace uses the field.
        /// </summary>
        public void configureRunspace(string runSpaceName)
        {
            try
            {
                Monitor.Enter(RunSpaceCacheInv.obj);
                Log(2, "TotalRunSpaces Opened - " + RunSpaceCacheInv.runSpaceNameHash.Count);
                runSpaceHash = RunSpaceCacheInv.getRunspaceHash(runSpaceName);

                if (runSpaceHash == null)
                {
                    Log(2, "InvokeCmd::creating newRunspace" + runSpaceName);
                    runSpace = RunspaceFactory.CreateRunspace();
                    runSpace.Open();


                    ps = PowerShell.Create();
                    ps.Runspace = runSpace;

                    runSpaceHash = new Hashtable();
                    runSpaceHash.Add("runspace", runSpace);
                    runSpaceHash.Add("powershell", ps);

                    // The lock on RunSpaceCacheInv.obj is held from the lookup to this add, so two
                    // callers cannot both create a session for the same name.
                    RunSpaceCacheInv.addRunSpaceHash(runSpaceName,runSpaceHash);
                }
                else
                {
                    Log(2, "InvokeCmd::using cached Runspace" + runSpaceName);
                    // On a cache hit only ps is refreshed, and the runSpace field keeps its
                    // earlier value.
                    ps = (PowerShell)runSpaceHash["powershell"];
                }
			}
			catch(Exception e)
			{
                // Any failure during lookup or creation marks the instance as having no runspace
                // and tears down the cached session named by the field.
                gotrunSpace = false;
                Log(2, "InvokeCmd::configureRunspace Exception," + e.Message);
                Log(1, "InvokeCmd::configureRunspace Exception" + e.StackTrace);
                disposerunSpace();
			}
			finally
			{
				Monitor.Exit(RunSpaceCacheInv.obj);
			}
        }
        /// <summary>
        /// The old session must leave the cache first, or configureRunspace would find it and reuse
        /// it instead of creating a new one.
        /// </summary>
        public void reintializeRunspace()
        {
            Log(2, "InvokeCmd::reintializeRunspace() for - " + runSpaceName);
            disposerunSpace();
            configureRunspace(runSpaceName);
        }

	}

	/// <summary>
	/// Static name-to-session map shared by every InvokeCmd; obj is public so that
	/// configureRunspace can hold it across several helper calls.
	/// </summary>
	public class RunSpaceCacheInv : CommonUtil
	{
		public static  object obj = new object();
		public static Hashtable runSpaceNameHash = new Hashtable();

		public static void addRunSpaceHash(string runSpaceName, Hashtable runSpaceHash)
		{
			try
			{
				Monitor.Enter(obj);
				// Adding a name that already exists throws inside the try and is swallowed, so the
				// earlier session stays.
				runSpaceNameHash.Add(runSpaceName, runSpaceHash );
			}
			catch(Exception)
			{
			}
			finally
			{
				Monitor.Exit(obj);
			}
		}
	
		public static void removeRunSpaceHash(string runSpaceName)
		{
			try
			{
				Monitor.Enter(obj);
				runSpaceNameHash.Remove(runSpaceName);
			}
			catch(Exception)
			{
			}
			finally
			{
				Monitor.Exit(obj);
			}
		}
		public static Hashtable  getRunspaceHash(string runSpaceName)
		{
			Hashtable result = null;
			try
			{
				Monitor.Enter(obj);

				// An unknown name makes the indexer return null, and casting null succeeds, so a
				// miss yields null.
				result = (Hashtable) runSpaceNameHash[runSpaceName];
			}
			catch(Exception)
			{
			}
			finally
			{
				Monitor.Exit(obj);
			}
			return result;
		}
	
	}	//End of RunSpaceCacheInv
}	//End of namespace
