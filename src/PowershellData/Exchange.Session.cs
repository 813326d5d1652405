/*
 * Binds a session id to a cached PowerShell session and manages that session's life. The
 * constructor reads the credentials, looks up the cache entry and registers a stop flag.
 * checkSessionState asks the cached host whether $session is still open. removeRunSpace ends the
 * session and disposes the host and its runspace, and stopExchangeOperation raises the flag. The
 * entry and the flags live in ExchangeRunSpaceCache's static tables, so instances with the same id
 * share them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Threading;
using msclr.interop;

namespace PowershellData
{
	public partial class Exchange : CommonUtil
	{
		public unsafe Exchange(JNIEnv_* jniEnv, _jobject* domainCredentials, _jstring* sessionId, _jobject* nativeException, bool isProxyConfigured)
		{
			this.InitializeJNIIDs(jniEnv);
			this.localEnv = jniEnv;
			this.sessionIdFinal = "";
			this.exchangeUriFinal = "";
			this.reloadOnException = true;
			this.changeUri = false;
			this.proxyAutoConfigUrlNotFound = false;
			this.usingProxy = false;
			this.proxyConfigured = isProxyConfigured;
			this.Log(1, "Exchange::Exchange begins");
			marshal_context context = new marshal_context();
			this.setErrorObject(nativeException);
			// This must run before the cache lookup because it sets sessionIdFinal, which is ""
			// when the Java id converts to null, and that key selects both the cache entry and the
			// stop flag.
			this.setCredentials(jniEnv, domainCredentials, sessionId, context);
			this.runSpaceHash = ExchangeRunSpaceCache.getRunspaceHash(this.sessionIdFinal);
			Monitor.Enter(ExchangeRunSpaceCache.sysobjStop);
			try
			{
				// A flag is made only for a non-empty id and only when absent, since the Hashtable
				// indexer gives null for a missing key. An existing flag, possibly already true,
				// is kept.
				if (this.sessionIdFinal != "" && ExchangeRunSpaceCache.reportStopStatus[this.sessionIdFinal] == null)
				{
					ExchangeRunSpaceCache.reportStopStatus.Add(this.sessionIdFinal, false);
				}
			}
			catch (Exception ex)
			{
				this.Log(2, "Exchange Stop object error: " + ex.StackTrace);
			}
			finally
			{
				Monitor.Exit(ExchangeRunSpaceCache.sysobjStop);
			}
			// useCachedRunSpace is fixed here. When it is false, removeRunSpace and
			// checkSessionState do nothing.
			if (this.runSpaceHash == null)
			{
				this.Log(1, "Exchange No runSpaceHash");
				this.useCachedRunSpace = false;
			}
			else
			{
				this.Log(1, "Exchange got runSpaceHash");
				this.useCachedRunSpace = true;
			}
			context.Dispose();
			this.Log(1, "Exchange::Exchange ends");
		}

		/// <summary>
		/// Removes $session, then closes the runspace before disposing the host. It then drops the
		/// cache entry and the stop flag, so a later constructor for this id finds nothing cached.
		/// Any failure still removes the cache entry.
		/// </summary>
		public void removeRunSpace()
		{
			PSCommand pscommand = null;
			if (this.useCachedRunSpace)
			{
				try
				{
					this.ps = (PowerShell)this.runSpaceHash["powershell"];
					pscommand = new PSCommand();
					pscommand.AddScript("Remove-PSSession $session");
					pscommand.Commands.Add("Out-String");
					this.ps.Commands = pscommand;
					this.ps.Invoke();
					this.runSpace = this.ps.Runspace;
					this.readError("removeRunSpace");
					if (this.runSpace != null)
					{
						this.Log(2, "Exchange::Going to dispose runspace for user: " + this.sessionIdFinal);
						this.runSpace.Close();
						this.runSpace.Dispose();
						this.runSpace = null;
						this.Log(2, "Exchange::Session removed, runspace disposed for user:" + this.sessionIdFinal);
					}
					if (this.ps != null)
					{
						this.ps.Dispose();
						this.ps = null;
						this.Log(2, "Exchange::Session removed, powershell object disposed for user:" + this.sessionIdFinal);
					}
					ExchangeRunSpaceCache.removeRunSpaceHash(this.sessionIdFinal);
					Monitor.Enter(ExchangeRunSpaceCache.sysobjStop);
					try
					{
						if (ExchangeRunSpaceCache.reportStopStatus[this.sessionIdFinal] != null)
						{
							ExchangeRunSpaceCache.reportStopStatus.Remove(this.sessionIdFinal);
						}
					}
					catch (Exception ex)
					{
						this.Log(2, "Exchange Stop object remove error: " + ex.StackTrace);
					}
					finally
					{
						Monitor.Exit(ExchangeRunSpaceCache.sysobjStop);
					}
				}
				catch (Exception)
				{
					ExchangeRunSpaceCache.removeRunSpaceHash(this.sessionIdFinal);
				}
			}
		}

		/// <summary>
		/// Returns true only when the script yields exactly one object whose isSessionOpen converts
		/// to true. No output, several objects or a null value give false, and false also tears the
		/// session down.
		/// </summary>
		public bool checkSessionState()
		{
			bool result = false;
			if (this.useCachedRunSpace)
			{
				this.ps = (PowerShell)this.runSpaceHash["powershell"];
				PSCommand pscommand = new PSCommand();
				pscommand.AddScript("$pssession = @();$pssessiontatus = New-Object PSObject; if ($session.State -eq 'Opened') {$pssessiontatus | Add-Member NoteProperty -Name 'isSessionOpen' -Value true;} else { $pssessiontatus | Add-Member NoteProperty -Name 'isSessionOpen' -Value false;}$pssession += $pssessiontatus;$pssession|select isSessionOpen");
				this.ps.Commands = pscommand;
				Collection<PSObject> collection = this.ps.Invoke();
				if (collection.Count > 1)
				{
					result = false;
				}
				else
				{
					foreach (PSObject psobject in collection)
					{
						object obj = psobject.Properties["isSessionOpen"].Value;
						if (obj != null)
						{
							result = Convert.ToBoolean(obj);
							this.Log(1, string.Format("isSessionOpen:{0}", result));
						}
						else
						{
							this.Log(1, "session is invalid");
							result = false;
						}
					}
				}
				// Clears the shared host's streams so that the next command on it starts without
				// this check's leftovers.
				this.ps.Streams.ClearStreams();
				if (!result)
				{
					this.removeRunSpace();
				}
			}
			return result;
		}

		/// <summary>
		/// Sets the flag only if one was registered for this id; otherwise it only logs. Nothing
		/// here interrupts a running command.
		/// </summary>
		public void stopExchangeOperation()
		{
			Monitor.Enter(ExchangeRunSpaceCache.sysobjStop);
			try
			{
				if (ExchangeRunSpaceCache.reportStopStatus[this.sessionIdFinal] != null)
				{
					ExchangeRunSpaceCache.reportStopStatus[this.sessionIdFinal] = true;
				}
				else
				{
					this.Log(2, "Could not stop report... username not exists in map");
				}
			}
			catch (Exception ex)
			{
				this.Log(2, "Exchange Stop error: " + ex.StackTrace);
			}
			finally
			{
				Monitor.Exit(ExchangeRunSpaceCache.sysobjStop);
			}
		}

		private string sessionIdFinal;

		private string exchangeUriFinal;

		private Hashtable runSpaceHash;

		private PSCredential creds;

		private PowerShell ps;

		private unsafe JNIEnv_* localEnv;

		private Runspace runSpace;

		private bool isCredRcvd;

		private bool changeUri;

		private bool proxyAutoConfigUrlNotFound;

		private bool usingProxy;

		private bool proxyConfigured;

		private Uri uri;

		private bool useCachedRunSpace;

		private bool reloadOnException;

		private List<string> colList;

		private unsafe _jobject* nativeListenerClass;

		private unsafe _jmethodID* updateDataID;
	}
}
