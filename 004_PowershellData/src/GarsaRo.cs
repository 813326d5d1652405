using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Dynamic;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Permissions;
using System.Security.Policy;
using System.Security.Principal;
using System.Threading;
using System.Timers;
using msclr.interop;

namespace PowershellData
{
	public partial class CommonUtil : MarshalByRefObject
	{
		public unsafe CommonUtil(JNIEnv_* jniEnv)
		{
			this.InitializeJNIIDs(jniEnv);
		}

		public unsafe void Log(int level, string message, JNIEnv_* jniEnv)
		{
			marshal_context marshal_context = null;
			marshal_context = new marshal_context();
			_jclass* loggerClass = this.loggerClass;
			_jmethodID* loggerMethodID = this.loggerMethodID;
			int num = level;
			// The native buffer belongs to marshal_context and stays valid only until the context
			// is disposed at the end of this method.
			sbyte* ptr = marshal_context.Marshal_AsSByte(message);
			_jstring* logMsg = Module1.string2jstring(jniEnv, ptr);
			Module1.Logging(jniEnv, loggerClass, loggerMethodID, num, logMsg);
			// The Java string is a local reference. It is deleted once the logger call returns, so
			// repeated logging does not fill the JNI local reference table.
			Module1.DeleteLocalRef(jniEnv, (_jobject*)logMsg);
			if (marshal_context != null)
			{
				IDisposable disposable = marshal_context;
				if (disposable != null)
				{
					disposable.Dispose();
				}
			}
		}

		/// <summary>
		/// Uses the env captured for this object, so it is valid only on the thread that owns that
		/// JNIEnv.
		/// </summary>
		public unsafe void Log(int level, string message)
		{
			this.Log(level, message, this.env);
		}

		public string EscapeString(string escapedString, string escapeChar)
		{
			string result = null;
			result = null;
			// Only a single quote is handled, by doubling it as PowerShell single-quoted strings
			// require ("a'b" becomes "a''b"). Any other escape character returns null.
			if (escapeChar.Equals("'"))
			{
				result = escapedString.Replace("'", "''");
			}
			return result;
		}

		public unsafe void setErrorObject(_jobject* nativeErrorObj)
		{
			this.errHdlr = nativeErrorObj;
		}

		public unsafe void FillError(_jstring* key, sbyte* severityLevel, string errorCodeStr, sbyte* Module, string category, string message)
		{
			marshal_context marshal_context = null;
			// Without an error object set through setErrorObject, errors are dropped silently.
			if (this.errHdlr == null)
			{
				return;
			}
			marshal_context = new marshal_context();
			char* ptr = marshal_context.Marshal_AsChar(message);
			_jstring* message2 = Module1.wcstojstring(this.env, (ushort*)ptr, (int)Module1.wcslen(ptr));
			char* ptr2 = marshal_context.Marshal_AsChar(category);
			_jstring* category2 = Module1.wcstojstring(this.env, (ushort*)ptr2, (int)Module1.wcslen(ptr2));
			_jstring* severityLevel2 = Module1.string2jstring(this.env, severityLevel);
			char* ptr3 = marshal_context.Marshal_AsChar(errorCodeStr);
			_jstring* errorCode = Module1.wcstojstring(this.env, (ushort*)ptr3, (int)Module1.wcslen(ptr3));
			_jstring* module = null;
			// The module is optional. A null Module is passed on as a null jstring and is not
			// deleted afterwards.
			if (Module != null)
			{
				module = Module1.string2jstring(this.env, Module);
			}
			Module1.ErrorDetails(this.env, this.errHdlr, this.SetErrListID, key, severityLevel2, errorCode, module, category2, message2);
			Module1.DeleteLocalRef(this.env, (_jobject*)severityLevel2);
			Module1.DeleteLocalRef(this.env, (_jobject*)errorCode);
			Module1.DeleteLocalRef(this.env, (_jobject*)message2);
			Module1.DeleteLocalRef(this.env, (_jobject*)category2);
			if (module != null)
			{
				Module1.DeleteLocalRef(this.env, (_jobject*)module);
			}
			if (marshal_context != null)
			{
				IDisposable disposable = marshal_context;
				if (disposable != null)
				{
					disposable.Dispose();
				}
			}
		}

		public unsafe void FillError(sbyte* key, sbyte* severityLevel, string errorCodeStr, sbyte* Module, string category, string message)
		{
			_jstring* key2 = Module1.string2jstring(this.env, key);
			this.FillError(key2, severityLevel, errorCodeStr, Module, category, message);
			Module1.DeleteLocalRef(this.env, (_jobject*)key2);
		}

		public unsafe _jobject* PutJNIHashValue(_jobject* pfHT, string value, sbyte* key)
		{
			marshal_context marshal_context = null;
			_jstring* key2 = Module1.string2jstring(this.env, key);
			marshal_context = new marshal_context();
			char* ptr = marshal_context.Marshal_AsChar(value);
			_jstring* obj = Module1.wcstojstring(this.env, (ushort*)ptr, (int)Module1.wcslen(ptr));
			// The key and value are local references and are deleted after the put, once the
			// hashtable holds its own references. The same pfHT is returned so calls can be
			// chained.
			Module1.PutHashValue(this.env, pfHT, this.jMtdPutHashtable, key2, obj);
			if (obj != null)
			{
				Module1.DeleteLocalRef(this.env, (_jobject*)obj);
			}
			if (key2 != null)
			{
				Module1.DeleteLocalRef(this.env, (_jobject*)key2);
			}
			if (marshal_context != null)
			{
				IDisposable disposable = marshal_context;
				if (disposable != null)
				{
					disposable.Dispose();
				}
			}
			return pfHT;
		}

		public bool checkInternetConnection()
		{
			bool result = true;
			PSCommand pscommand = null;
			PowerShell powerShell = null;
			Collection<PSObject> collection = null;
			IEnumerator<PSObject> enumerator = null;
			IDisposable disposable = null;
			PSObject psobject = null;
			object obj = null;
			result = true;
			pscommand = new PSCommand();
			// The script emits one object whose hasInternet property comes from the COM
			// IsConnectedToInternet flag for the given CLSID.
			pscommand.AddScript("$status = @();$internetStatus = New-Object PSObject;if([Activator]::CreateInstance([Type]::GetTypeFromCLSID([Guid]'{DCB00C01-570F-4A9B-8D69-199FDBA5723B}')).IsConnectedToInternet){$internetStatus | Add-Member NoteProperty -Name 'hasInternet' -Value true;}else { $internetStatus | Add-Member NoteProperty -Name 'hasInternet' -Value false;}$status += $internetStatus;$status|select hasInternet");
			powerShell = PowerShell.Create();
			powerShell.Commands = pscommand;
			collection = powerShell.Invoke();
			// More than one output object is treated as no connection. An empty collection keeps
			// the initial value, true.
			if (collection.Count > 1)
			{
				result = false;
			}
			else
			{
				enumerator = collection.GetEnumerator();
				try
				{
					while (enumerator.MoveNext())
					{
						psobject = enumerator.Current;
						// Throws NullReferenceException if the returned object has no hasInternet
						// property. Only a property whose value is null takes the else branch.
						obj = psobject.Properties["hasInternet"].Value;
						if (obj != null)
						{
							result = Convert.ToBoolean(obj);
							this.Log(1, "Value not null:" + result);
						}
						else
						{
							this.Log(1, "else value");
							result = false;
						}
					}
				}
				finally
				{
					disposable = enumerator;
					if (disposable != null)
					{
						disposable.Dispose();
					}
				}
			}
			powerShell.Streams.ClearStreams();
			powerShell.Dispose();
			return result;
		}

		/// <summary>
		/// Static, so it can be called before any JNI ids are set up. It does not log.
		/// </summary>
		public static bool checkMsonlineModule()
		{
			bool result = true;
			PSCommand pscommand = null;
			PowerShell powerShell = null;
			Collection<PSObject> collection = null;
			IEnumerator<PSObject> enumerator = null;
			IDisposable disposable = null;
			PSObject psobject = null;
			object obj = null;
			result = true;
			pscommand = new PSCommand();
			pscommand.AddScript("$modules = @();$moduleStatus = New-Object PSObject;if (Get-Module -ListAvailable -Name msonline) {$moduleStatus | Add-Member NoteProperty -Name 'hasModule' -Value true;} else { $moduleStatus | Add-Member NoteProperty -Name 'hasModule' -Value false;}$modules += $moduleStatus;$modules|select hasModule");
			powerShell = PowerShell.Create();
			powerShell.Commands = pscommand;
			collection = powerShell.Invoke();
			// As in checkInternetConnection, an empty result leaves the value true, and more than
			// one result means false.
			if (collection.Count > 1)
			{
				result = false;
			}
			else
			{
				enumerator = collection.GetEnumerator();
				try
				{
					while (enumerator.MoveNext())
					{
						psobject = enumerator.Current;
						obj = psobject.Properties["hasModule"].Value;
						if (obj != null)
						{
							result = Convert.ToBoolean(obj);
						}
						else
						{
							result = false;
						}
					}
				}
				finally
				{
					disposable = enumerator;
					if (disposable != null)
					{
						disposable.Dispose();
					}
				}
			}
			powerShell.Streams.ClearStreams();
			powerShell.Dispose();
			return result;
		}

		/// <summary>
		/// Same check as checkMsonlineModule, but for the AzureAD module name.
		/// </summary>
		public static bool checkAzureADModule()
		{
			bool result = true;
			PSCommand pscommand = null;
			PowerShell powerShell = null;
			Collection<PSObject> collection = null;
			IEnumerator<PSObject> enumerator = null;
			IDisposable disposable = null;
			PSObject psobject = null;
			object obj = null;
			result = true;
			pscommand = new PSCommand();
			pscommand.AddScript("$modules = @();$moduleStatus = New-Object PSObject;if (Get-Module -ListAvailable -Name AzureAD) {$moduleStatus | Add-Member NoteProperty -Name 'hasModule' -Value true;} else { $moduleStatus | Add-Member NoteProperty -Name 'hasModule' -Value false;}$modules += $moduleStatus;$modules|select hasModule");
			powerShell = PowerShell.Create();
			powerShell.Commands = pscommand;
			collection = powerShell.Invoke();
			if (collection.Count > 1)
			{
				result = false;
			}
			else
			{
				enumerator = collection.GetEnumerator();
				try
				{
					while (enumerator.MoveNext())
					{
						psobject = enumerator.Current;
						obj = psobject.Properties["hasModule"].Value;
						if (obj != null)
						{
							result = Convert.ToBoolean(obj);
						}
						else
						{
							result = false;
						}
					}
				}
				finally
				{
					disposable = enumerator;
					if (disposable != null)
					{
						disposable.Dispose();
					}
				}
			}
			powerShell.Streams.ClearStreams();
			powerShell.Dispose();
			return result;
		}

		public unsafe JNIEnv_* env;

		public unsafe _jclass* propClass;

		public unsafe _jmethodID* propConID;

		public unsafe _jmethodID* propPutID;

		public unsafe _jmethodID* propGetPropertyID;

		public unsafe _jmethodID* propGetID;

		public unsafe _jmethodID* containsKeyID;

		public unsafe _jclass* listClass;

		public unsafe _jmethodID* listSizeID;

		public unsafe _jmethodID* listGetID;

		public unsafe _jmethodID* listConID;

		public unsafe _jmethodID* listSizeConID;

		public unsafe _jmethodID* listAddID;

		public unsafe _jmethodID* listAddIndexID;

		public unsafe _jmethodID* listAddAllID;

		public unsafe _jmethodID* listRemoveID;

		public unsafe _jclass* jClHashtable;

		public unsafe _jmethodID* jConHashtable;

		public unsafe _jmethodID* jMtdPutHashtable;

		public unsafe _jmethodID* jMtdPutAllHashtable;

		public unsafe _jmethodID* jMtdGetHashtable;

		public unsafe _jmethodID* jSizeHashtable;

		public unsafe _jclass* intClass;

		public unsafe _jmethodID* intValueID;

		public unsafe _jmethodID* intConID;

		public unsafe _jclass* loggerClass;

		public unsafe _jmethodID* loggerMethodID;

		public unsafe _jclass* NativeErrClass;

		public unsafe _jmethodID* SetErrListID;

		public unsafe _jclass* eventDataAdapter;

		public unsafe _jmethodID* updateMethodID;

		public unsafe _jmethodID* updateData;

		public unsafe _jclass* refnativeListenerInterface;

		public unsafe _jclass* longClass;

		public unsafe _jmethodID* longConID;

		public unsafe _jmethodID* longValueID;

		public unsafe _jclass* controllerClass;

		public unsafe _jmethodID* terminateMethodID;

		public unsafe _jmethodID* updateLastEventMethodID;

		public unsafe _jclass* booleanClass;

		public unsafe _jmethodID* booleanInitMID;

		public unsafe _jobject* errHdlr;

		public ValueType jan1st1970;

		public bool isReportStopping;
	}
}

namespace PowershellData
{
	public partial class Exchange : CommonUtil
	{
		public unsafe Exchange(JNIEnv_* jniEnv, _jobject* domainCredentials, _jstring* sesssionId, _jobject* nativeException, bool isProxyConfigured)
		{
			marshal_context marshal_context = null;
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
			marshal_context = new marshal_context();
			this.setErrorObject(nativeException);
			this.setCredentials(jniEnv, domainCredentials, sesssionId, marshal_context);
			// Runs after setCredentials because that call is what fills sessionIdFinal. With an
			// empty id, the lookup uses the empty string as the key.
			this.runSpaceHash = ExchangeRunSpaceCache.getRunspaceHash(this.sessionIdFinal);
			// The stop-status table is shared by every Exchange instance and by
			// stopExchangeOperation, so it is read and changed only while holding sysobjStop. The
			// lock is released in the finally block, so an exception inside cannot leave it held.
			Monitor.Enter(ExchangeRunSpaceCache.sysobjStop);
			try
			{
				// A Hashtable indexer returns null for a missing key instead of throwing, so this
				// adds a stop flag, set to false, only the first time a non-empty session id is
				// seen. Later instances for the same session keep whatever flag is already stored.
				if (this.sessionIdFinal != "" && ExchangeRunSpaceCache.reportStopStatus[this.sessionIdFinal] == null)
				{
					ExchangeRunSpaceCache.reportStopStatus.Add(this.sessionIdFinal, false);
				}
			}
			catch (Exception ex)
			{
				Exception ex2 = ex;
				this.Log(2, "Exchange Stop object error: " + ex2.StackTrace);
			}
			finally
			{
				Monitor.Exit(ExchangeRunSpaceCache.sysobjStop);
			}
			// A cached entry means an earlier instance already built the remote session for this
			// user. removeRunSpace and checkSessionState act only when this flag is true.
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
			if (marshal_context != null)
			{
				IDisposable disposable = marshal_context;
				if (disposable != null)
				{
					disposable.Dispose();
				}
			}
			this.Log(1, "Exchange::Exchange ends");
		}

		public void removeRunSpace()
		{
			PSCommand pscommand = null;
			if (this.useCachedRunSpace)
			{
				try
				{
					// The cached hashtable keeps the PowerShell object under the key "powershell".
					// Its runspace still holds the $session variable that the script below refers
					// to.
					this.ps = (PowerShell)this.runSpaceHash["powershell"];
					pscommand = new PSCommand();
					// The remote session must be removed while its runspace is still open. Closing
					// the runspace first would lose $session.
					pscommand.AddScript("Remove-PSSession $session");
					pscommand.Commands.Add("Out-String");
					this.ps.Commands = pscommand;
					this.ps.Invoke();
					this.runSpace = this.ps.Runspace;
					// Any errors from Remove-PSSession are reported before the objects that
					// produced them are disposed.
					this.readError("removeRunSpace");
					if (this.runSpace != null)
					{
						this.Log(2, "Exchange::Going to dispose runspace for user: " + this.sessionIdFinal);
						this.runSpace.Close();
						IDisposable disposable = this.runSpace;
						if (disposable != null)
						{
							disposable.Dispose();
						}
						this.runSpace = null;
						this.Log(2, "Exchange::Session removed, runspace disposed for user:" + this.sessionIdFinal);
					}
					if (this.ps != null)
					{
						IDisposable disposable2 = this.ps;
						if (disposable2 != null)
						{
							disposable2.Dispose();
						}
						this.ps = null;
						this.Log(2, "Exchange::Session removed, powershell object disposed for user:" + this.sessionIdFinal);
					}
					// The cache entry and the stop flag are dropped only after both objects have
					// been disposed. A later constructor for the same session then finds no
					// hashtable and starts without a cached runspace.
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
						Exception ex2 = ex;
						this.Log(2, "Exchange Stop object remove error: " + ex2.StackTrace);
					}
					finally
					{
						Monitor.Exit(ExchangeRunSpaceCache.sysobjStop);
					}
				}
				catch (Exception)
				{
					// If any step above throws, the cache entry is still removed, so the next
					// Exchange for this session does not pick up a half-torn-down runspace. The
					// stop flag is left as it was.
					ExchangeRunSpaceCache.removeRunSpaceHash(this.sessionIdFinal);
				}
			}
		}

		public bool checkSessionState()
		{
			bool result = false;
			if (this.useCachedRunSpace)
			{
				this.ps = (PowerShell)this.runSpaceHash["powershell"];
				PSCommand pscommand = new PSCommand();
				// The script always emits exactly one object with an isSessionOpen note property,
				// which is true only when $session.State is 'Opened'. If $session was never set,
				// the result is false.
				pscommand.AddScript("$pssession = @();$pssessiontatus = New-Object PSObject; if ($session.State -eq 'Opened') {$pssessiontatus | Add-Member NoteProperty -Name 'isSessionOpen' -Value true;} else { $pssessiontatus | Add-Member NoteProperty -Name 'isSessionOpen' -Value false;}$pssession += $pssessiontatus;$pssession|select isSessionOpen");
				this.ps.Commands = pscommand;
				Collection<PSObject> collection = this.ps.Invoke();
				// Any other count is treated as an unusable session. An empty collection skips the
				// loop and leaves the result false.
				if (collection.Count > 1)
				{
					result = false;
				}
				else
				{
					IEnumerator<PSObject> enumerator = collection.GetEnumerator();
					try
					{
						while (enumerator.MoveNext())
						{
							PSObject psobject = enumerator.Current;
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
					finally
					{
						IDisposable disposable = enumerator;
						if (disposable != null)
						{
							disposable.Dispose();
						}
					}
				}
				this.ps.Streams.ClearStreams();
				// A session that is not open is torn down right away, so the caller has to build a
				// new one. This happens only when a cached runspace was in use.
				if (!result)
				{
					this.removeRunSpace();
				}
			}
			return result;
		}

		public void stopExchangeOperation()
		{
			Monitor.Enter(ExchangeRunSpaceCache.sysobjStop);
			try
			{
				// The flag can be set only for a session the constructor already registered.
				// Stopping an unknown session just logs a message and changes nothing.
				if (ExchangeRunSpaceCache.reportStopStatus[this.sessionIdFinal] != null)
				{
					// Setting the flag only marks the request. The running report operation has to
					// check reportStopStatus to actually stop.
					ExchangeRunSpaceCache.reportStopStatus[this.sessionIdFinal] = true;
				}
				else
				{
					this.Log(2, "Could not stop report... username not exists in map");
				}
			}
			catch (Exception ex)
			{
				Exception ex2 = ex;
				this.Log(2, "Exchange Stop error: " + ex2.StackTrace);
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

namespace PowershellData
{
	public class ExchangeRunSpaceCache : CommonUtil
	{
		/// <summary>
		/// Lookups, adds and removes all take sysobj, because instances for different sessions
		/// share the static table. A missing id returns null.
		/// </summary>
		public static Hashtable getRunspaceHash(string sesssionId)
		{
			Hashtable result = null;
			Hashtable result2;
			try
			{
				Monitor.Enter(ExchangeRunSpaceCache.sysobj);
				Hashtable hashtable = (Hashtable)ExchangeRunSpaceCache.userRunSpaceHash[sesssionId];
				result = hashtable;
				result2 = result;
			}
			catch (Exception)
			{
				result2 = null;
			}
			finally
			{
				Monitor.Exit(ExchangeRunSpaceCache.sysobj);
			}
			return result2;
		}

		public static void addRunSpaceHash(string sesssionId, Hashtable runSpaceHash)
		{
			try
			{
				Monitor.Enter(ExchangeRunSpaceCache.sysobj);
				// Hashtable.Add throws when the key already exists. That exception is swallowed,
				// so the entry added first stays in the table.
				ExchangeRunSpaceCache.userRunSpaceHash.Add(sesssionId, runSpaceHash);
			}
			catch (Exception)
			{
			}
			finally
			{
				Monitor.Exit(ExchangeRunSpaceCache.sysobj);
			}
		}

		public static void removeRunSpaceHash(string sesssionId)
		{
			try
			{
				Monitor.Enter(ExchangeRunSpaceCache.sysobj);
				// Removing a key that is not present does nothing, so calling this twice for the
				// same session is harmless.
				ExchangeRunSpaceCache.userRunSpaceHash.Remove(sesssionId);
			}
			catch (Exception)
			{
			}
			finally
			{
				Monitor.Exit(ExchangeRunSpaceCache.sysobj);
			}
		}

		public ExchangeRunSpaceCache()
		{
		}

		public static object sysobj = new object();

		/// <summary>
		/// This is a separate lock from sysobj, so that setting a stop flag never waits on runspace
		/// cache lookups.
		/// </summary>
		public static object sysobjStop = new object();

		public static Hashtable userRunSpaceHash = new Hashtable();

		public static Hashtable reportStopStatus = new Hashtable();
	}
}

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
			if (this.useCachedRunSpace)
			{
				try
				{
					// A fresh PowerShell object is used here, so "Remove-module msonline" runs in
					// a new default runspace, not in the cached one.
					powerShell = PowerShell.Create();
					pscommand = new PSCommand();
					pscommand.AddScript("Remove-module msonline");
					pscommand.Commands.Add("Out-String");
					PowershellData.MSOnlineAppDomain.commonUtil.Log(1, string.Format("MSOnline::Grmcommands: {0}", pscommand));
					powerShell.Commands = pscommand;
					powerShell.Invoke();
					this.sessionIdFinal = this.sessionId;
					// The cache entry is removed before the runspace is disposed. If Close or
					// Dispose throws, the catch only logs, and the entry is already gone.
					MSOnlineRunSpaceCache.removeRunSpaceHash(this.sessionIdFinal);
					if (this.runSpace != null)
					{
						PowershellData.MSOnlineAppDomain.commonUtil.Log(1, "MSOnline::Going to dispose runspace for user: " + this.sessionIdFinal);
						this.runSpace.Close();
						IDisposable disposable = this.runSpace;
						if (disposable != null)
						{
							disposable.Dispose();
						}
						this.runSpace = null;
						PowershellData.MSOnlineAppDomain.commonUtil.Log(1, "MSOnline::Session removed, runspace disposed for user:" + this.sessionIdFinal);
					}
					if (powerShell != null)
					{
						IDisposable disposable2 = powerShell;
						if (disposable2 != null)
						{
							disposable2.Dispose();
						}
						powerShell = null;
						PowershellData.MSOnlineAppDomain.commonUtil.Log(1, "MSOnline::Session removed, powershell object disposed for user:" + this.sessionIdFinal);
					}
				}
				catch (Exception ex)
				{
					Exception ex2 = ex;
					PowershellData.MSOnlineAppDomain.commonUtil.Log(2, "Error occured while removing runspace" + ex2.StackTrace);
				}
			}
		}

		public unsafe void stopMsolOperation(JNIEnv_* jniEnv)
		{
			// The flag is written on the shared static CommonUtil, not on this instance's
			// isReportStopping field.
			PowershellData.MSOnlineAppDomain.commonUtil.isReportStopping = true;
		}

		public AppDomain parentAppDomain;

		public string userName;

		public string password;

		public string sessionId;

		public unsafe JNIEnv_* envron;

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

		public MSOnlineRunSpaceCache()
		{
		}

		public static object sysobj = new object();

		public static Hashtable userRunSpaceHash = new Hashtable();

		public static bool isReportStopping;
	}
}

namespace PowershellData
{
	public class AppDomainProcess : CommonUtil
	{
		public AppDomain getAppDomain(string sessionId)
		{
			AppDomain result = null;
			AppDomainSetup appDomainSetup = null;
			// The cache is keyed by session id, so each session gets exactly one AppDomain, named
			// after that id. The lock is held from this check to the add below.
			AppDomain result2;
			try
			{
				Monitor.Enter(PowershellData.AppDomainProcess.appDomainCache.SyncRoot);
				result = (AppDomain)PowershellData.AppDomainProcess.appDomainCache[sessionId];
				if (result != null)
				{
					result2 = result;
				}
				else
				{
					AppDomain appDomain = AppDomain.CreateDomain(sessionId);
					PowershellData.AppDomainProcess.appDomainCache.Add(sessionId, appDomain);
					result2 = (AppDomain)PowershellData.AppDomainProcess.appDomainCache[sessionId];
				}
			}
			finally
			{
				Monitor.Exit(PowershellData.AppDomainProcess.appDomainCache.SyncRoot);
			}
			return result2;
		}

		/// <summary>
		/// Every assembly request that cannot otherwise be resolved is answered with this bridge
		/// assembly. This lets types such as MSOnlineAppDomain load inside the new domains.
		/// </summary>
		public static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs e)
		{
			return typeof(MSOnline).Assembly;
		}

		public static AppDomainProcess getInstance()
		{
			// The resolve handler is hooked only once, when the first instance is created.
			if (PowershellData.AppDomainProcess.instance == null)
			{
				PowershellData.AppDomainProcess.instance = new AppDomainProcess();
				AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AppDomainProcess.CurrentDomain_AssemblyResolve);
			}
			return PowershellData.AppDomainProcess.instance;
		}

		public AppDomainProcess()
		{
		}

		public string sessionId;

		public string assemblyName;

		public string typeName;

		public object source;

		public ResolveEventArgs resolveArgs;

		public static Hashtable appDomainCache = new Hashtable();

		private static AppDomainProcess instance = null;
	}
}

namespace msclr.interop
{
	internal class context_node_base
	{
		public context_node_base()
		{
		}

		public static bool _Needs_Context = true;
	}

	public class marshal_context : IDisposable
	{
		internal readonly LinkedList<object> _clean_up_list = new LinkedList<object>();

		public marshal_context()
		{
		}

		private void CleanUp()
		{
			IDisposable disposable = null;
			object obj = null;
			// Every holder the context created is disposed together, which frees all native
			// buffers handed out by this context.
			using (LinkedList<object>.Enumerator enumerator = this._clean_up_list.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					obj = enumerator.Current;
					disposable = (obj as IDisposable);
					if (disposable != null)
					{
						disposable.Dispose();
					}
				}
			}
		}

		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				this.CleanUp();
			}
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The UTF-8 copy is allocated natively and freed when the context is disposed.
		/// </summary>
		public unsafe sbyte* Marshal_AsSByte(string _from)
		{
			byte[] bytes = System.Text.Encoding.UTF8.GetBytes(_from);
			sbyte* buffer = (sbyte*)Module1.AllocateNative((ulong)bytes.Length + 1);
			Marshal.Copy(bytes, 0, (IntPtr)buffer, bytes.Length);
			buffer[bytes.Length] = 0;
			this._clean_up_list.AddLast(new NativePointerHolder(buffer));
			return buffer;
		}

		public unsafe char* Marshal_AsChar(string _from)
		{
			char* result = null;
			this._clean_up_list.AddLast(new HGlobalStringMarshaler(&result, _from));
			return result;
		}

		public unsafe string ConvertFromNative(char** _from)
		{
			return marshal_context.StringMarshaler.marshal_as(_from, this._clean_up_list);
		}

		public class ContextCleanupHelper
		{
			public ContextCleanupHelper()
			{
			}
		}

		public class StringMarshaler
		{
			public unsafe static string marshal_as(char** _from, LinkedList<object> _clean_up_list)
			{
				return Module1.ConvertCharPtrStringWrapper(_from);
			}

			public StringMarshaler()
			{
			}
		}

		public class ContextStateHelper
		{
			public ContextStateHelper()
			{
			}
		}
	}

	internal class NativePointerHolder : context_node_base, IDisposable
	{
		private unsafe sbyte* _ptr;

		public unsafe NativePointerHolder(sbyte* _ptr)
		{
			this._ptr = _ptr;
		}

		private void DisposeManaged()
		{
			this.FreePointer();
		}

		private unsafe void FreePointer()
		{
			Module1.FreeNative(this._ptr);
		}

		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				this.DisposeManaged();
				return;
			}
			this.FreePointer();
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
	}

	internal class HGlobalStringMarshaler : context_node_base, IDisposable
	{
		private IntPtr _ip;

		public unsafe HGlobalStringMarshaler(char** _to_object, string _from_object)
		{
			// The string is copied as UTF-16 into unmanaged memory. The caller's pointer stays
			// valid only until this holder is disposed.
			IntPtr ptr = Marshal.StringToHGlobalUni(_from_object);
			this._ip = ptr;
			*_to_object = (char*)this._ip.ToPointer();
		}

		private void DisposeManaged()
		{
			this.ReleaseString();
		}

		private void ReleaseString()
		{
			// A zero handle is skipped, so disposing an empty holder does not free anything.
			if (this._ip != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(this._ip);
			}
		}

		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool beingDisposed)
		{
			if (beingDisposed)
			{
				this.DisposeManaged();
				return;
			}
			this.ReleaseString();
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
