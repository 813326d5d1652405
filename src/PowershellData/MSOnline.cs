/*
 * Holds per-session state for MSOnline PowerShell collection and a process-wide cache of runspace
 * tables keyed by session id. MSOnlineAppDomain derives from MarshalByRefObject, so another
 * AppDomain can call it through a proxy. Its removeRunSpace unloads the msonline module, drops the
 * session's cache entry and then disposes the runspace. MSOnline only sets up the JNI ids of
 * CommonUtil for its thread. The three cache methods all lock sysobj, so they never overlap, and
 * each swallows its errors.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Threading;

namespace PowershellData
{
	public class MSOnlineAppDomain : MarshalByRefObject
	{
		public MSOnlineAppDomain()
		{
		}

		public MSOnlineAppDomain(AppDomain currentDomain, string userName, string password, string sessionId)
		{
			this.parentAppDomain = currentDomain;
			this.userName = userName;
			this.password = password;
			this.sessionId = sessionId;
			this.isReportStopping = false;
		}

		public void removeRunSpace()
		{
			PSCommand pscommand = null;
			PowerShell powerShell = null;
			// Nothing is removed unless useCachedRunSpace is true.
			if (this.useCachedRunSpace)
			{
				try
				{
					// A fresh PowerShell object is used here, so "Remove-module msonline" runs in
					// a new default runspace, not in the cached one.
					powerShell = PowerShell.Create();
					pscommand = new PSCommand();
					pscommand.AddScript("Remove-module msonline");
					// Out-String turns the pipeline's output into text.
					pscommand.Commands.Add("Out-String");
					commonUtil.Log(1, string.Format("MSOnline::Grmcommands: {0}", pscommand));
					powerShell.Commands = pscommand;
					powerShell.Invoke();
					this.sessionIdFinal = this.sessionId;
					// The cache entry is removed before the runspace is disposed. If Close or
					// Dispose throws, the catch only logs, and the entry is already gone.
					MSOnlineRunSpaceCache.removeRunSpaceHash(this.sessionIdFinal);
					if (this.runSpace != null)
					{
						commonUtil.Log(1, "MSOnline::Going to dispose runspace for user: " + this.sessionIdFinal);
						this.runSpace.Close();
						this.runSpace.Dispose();
						// Clearing runSpace makes a later call skip the Close and Dispose.
						this.runSpace = null;
						commonUtil.Log(1, "MSOnline::Session removed, runspace disposed for user:" + this.sessionIdFinal);
					}
					if (powerShell != null)
					{
						powerShell.Dispose();
						powerShell = null;
						commonUtil.Log(1, "MSOnline::Session removed, powershell object disposed for user:" + this.sessionIdFinal);
					}
				}
				catch (Exception ex)
				{
					commonUtil.Log(2, "Error occured while removing runspace" + ex.StackTrace);
				}
			}
		}

		public unsafe void stopMsolOperation(JNIEnv_* jniEnv)
		{
			// The flag is written on the shared static CommonUtil, not on this instance's
			// isReportStopping field.
			commonUtil.isReportStopping = true;
		}

		public AppDomain parentAppDomain;

		public string userName;

		public string password;

		public string sessionId;

		public unsafe JNIEnv_* jniEnv;

		/// <summary>
		/// This field is static, so every MSOnlineAppDomain in the AppDomain logs through the same
		/// CommonUtil and sets the same stop flag on it.
		/// </summary>
		public static CommonUtil commonUtil;

		public List<string> colList;

		public unsafe _jobject* nativeListenerClass;

		public unsafe _jmethodID* updateDataID;

		public bool isReportStopping;

		private PowerShell ps;

		private Hashtable runSpaceCache;

		private bool useCachedRunSpace;

		private Runspace runSpace;

		private string sessionIdFinal;
	}
}

namespace PowershellData
{
	public class MSOnline : CommonUtil
	{
		public unsafe MSOnline(JNIEnv_* jniEnv)
		{
			this.InitializeJNIIDs(jniEnv);
		}
	}
}

namespace PowershellData
{
	public class MSOnlineRunSpaceCache : CommonUtil
	{
		public static Hashtable getRunspaceHash(string sessionId)
		{
			Hashtable result = null;
			Hashtable result2;
			try
			{
				Monitor.Enter(MSOnlineRunSpaceCache.sysobj);
				// The Hashtable indexer gives null for an unknown session id. A value that is not
				// a Hashtable throws InvalidCastException, which the catch turns into null.
				Hashtable hashtable = (Hashtable)MSOnlineRunSpaceCache.userRunSpaceHash[sessionId];
				result = hashtable;
				result2 = result;
			}
			catch (Exception)
			{
				result2 = null;
			}
			finally
			{
				Monitor.Exit(MSOnlineRunSpaceCache.sysobj);
			}
			return result2;
		}

		public static void addRunSpaceHash(string sessionId, Hashtable runSpaceHash)
		{
			try
			{
				Monitor.Enter(MSOnlineRunSpaceCache.sysobj);
				// Add throws on a session id that is already present; the catch keeps the first
				// table and drops the new one.
				MSOnlineRunSpaceCache.userRunSpaceHash.Add(sessionId, runSpaceHash);
			}
			catch (Exception)
			{
			}
			finally
			{
				Monitor.Exit(MSOnlineRunSpaceCache.sysobj);
			}
		}

		public static void removeRunSpaceHash(string sessionId)
		{
			try
			{
				Monitor.Enter(MSOnlineRunSpaceCache.sysobj);
				// Removing an id that is not present does nothing.
				MSOnlineRunSpaceCache.userRunSpaceHash.Remove(sessionId);
			}
			catch (Exception)
			{
			}
			finally
			{
				Monitor.Exit(MSOnlineRunSpaceCache.sysobj);
			}
		}

		/// <summary>
		/// Every read or change of userRunSpaceHash must hold this lock, since a Hashtable permits
		/// only one writer at a time.
		/// </summary>
		public static object sysobj = new object();

		public static Hashtable userRunSpaceHash = new Hashtable();

		public static bool isReportStopping;
	}
}
