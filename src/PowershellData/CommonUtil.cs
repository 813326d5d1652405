/*
 * Gives JNI-facing classes a shared base: logging through a Java logger, reporting errors to a
 * Java error object, putting strings into a java.util.Hashtable, and PowerShell probes for
 * internet access and for the msonline and AzureAD modules. The two-argument Log, FillError and
 * PutJNIHashValue read the env field and the cached class and method ids, so InitializeJNIIDs runs
 * first, as the constructor and Ews do. FillError reports only after setErrorObject has stored a
 * non-null object. As a MarshalByRefObject, an instance is reached by proxy from another
 * AppDomain.
 */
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
			marshal_context context = new marshal_context();
			// The native buffer belongs to the context and stays valid only until the context is
			// disposed at the end of this method.
			_jstring* logMsg = Module1.string2jstring(jniEnv, context.Marshal_AsSByte(message));
			Module1.Logging(jniEnv, this.loggerClass, this.loggerMethodID, level, logMsg);
			// The local reference is freed at once, so many log calls during one long native call
			// don't pile up in the JVM's local reference table.
			Module1.DeleteLocalRef(jniEnv, (_jobject*)logMsg);
			context.Dispose();
		}

		public unsafe void Log(int level, string message)
		{
			this.Log(level, message, this.env);
		}

		public string EscapeString(string escapedString, string escapeChar)
		{
			string result = null;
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

		/// <summary>
		/// Does nothing while no error object is set. Message, category and error code go to Java
		/// from UTF-16 through wcstojstring, with wcslen as length; severity and Module are narrow
		/// strings. A null Module is passed on as null. The caller keeps ownership of key; each
		/// local reference made here is deleted after ErrorDetails.
		/// </summary>
		public unsafe void FillError(_jstring* key, sbyte* severityLevel, string errorCodeStr, sbyte* Module, string category, string message)
		{
			if (this.errHdlr == null)
			{
				return;
			}
			marshal_context context = new marshal_context();
			char* messageChars = context.Marshal_AsChar(message);
			_jstring* jsMessage = Module1.wcstojstring(this.env, (ushort*)messageChars, (int)Module1.wcslen(messageChars));
			char* categoryChars = context.Marshal_AsChar(category);
			_jstring* jsCategory = Module1.wcstojstring(this.env, (ushort*)categoryChars, (int)Module1.wcslen(categoryChars));
			_jstring* jsSeverityLevel = Module1.string2jstring(this.env, severityLevel);
			char* errorCodeChars = context.Marshal_AsChar(errorCodeStr);
			_jstring* jsErrorCode = Module1.wcstojstring(this.env, (ushort*)errorCodeChars, (int)Module1.wcslen(errorCodeChars));
			_jstring* jsModule = null;
			if (Module != null)
			{
				jsModule = Module1.string2jstring(this.env, Module);
			}
			Module1.ErrorDetails(this.env, this.errHdlr, this.SetErrListID, key, jsSeverityLevel, jsErrorCode, jsModule, jsCategory, jsMessage);
			Module1.DeleteLocalRef(this.env, (_jobject*)jsSeverityLevel);
			Module1.DeleteLocalRef(this.env, (_jobject*)jsErrorCode);
			Module1.DeleteLocalRef(this.env, (_jobject*)jsMessage);
			Module1.DeleteLocalRef(this.env, (_jobject*)jsCategory);
			if (jsModule != null)
			{
				Module1.DeleteLocalRef(this.env, (_jobject*)jsModule);
			}
			context.Dispose();
		}

		public unsafe void FillError(sbyte* key, sbyte* severityLevel, string errorCodeStr, sbyte* Module, string category, string message)
		{
			// This key reference is made here, so it is deleted here once the error is reported.
			_jstring* jsKey = Module1.string2jstring(this.env, key);
			this.FillError(jsKey, severityLevel, errorCodeStr, Module, category, message);
			Module1.DeleteLocalRef(this.env, (_jobject*)jsKey);
		}

		/// <summary>
		/// Returns the same table, so calls can be chained; key and value references are deleted
		/// after the put.
		/// </summary>
		public unsafe _jobject* PutJNIHashValue(_jobject* pfHT, string value, sbyte* key)
		{
			_jstring* jsKey = Module1.string2jstring(this.env, key);
			marshal_context context = new marshal_context();
			char* valueChars = context.Marshal_AsChar(value);
			_jstring* jsValue = Module1.wcstojstring(this.env, (ushort*)valueChars, (int)Module1.wcslen(valueChars));
			Module1.PutHashValue(this.env, pfHT, this.jMtdPutHashtable, jsKey, jsValue);
			if (jsValue != null)
			{
				Module1.DeleteLocalRef(this.env, (_jobject*)jsValue);
			}
			if (jsKey != null)
			{
				Module1.DeleteLocalRef(this.env, (_jobject*)jsKey);
			}
			context.Dispose();
			return pfHT;
		}

		public bool checkInternetConnection()
		{
			bool result = true;
			PSCommand pscommand = new PSCommand();
			// The script emits one object whose hasInternet is the bare word true or false, a
			// string in PowerShell, which Convert.ToBoolean reads as the matching bool.
			pscommand.AddScript("$status = @();$internetStatus = New-Object PSObject;if([Activator]::CreateInstance([Type]::GetTypeFromCLSID([Guid]'{DCB00C01-570F-4A9B-8D69-199FDBA5723B}')).IsConnectedToInternet){$internetStatus | Add-Member NoteProperty -Name 'hasInternet' -Value true;}else { $internetStatus | Add-Member NoteProperty -Name 'hasInternet' -Value false;}$status += $internetStatus;$status|select hasInternet");
			PowerShell powerShell = PowerShell.Create();
			powerShell.Commands = pscommand;
			Collection<PSObject> collection = powerShell.Invoke();
			// More than one output object counts as no connection.
			if (collection.Count > 1)
			{
				result = false;
			}
			else
			{
				foreach (PSObject psobject in collection)
				{
					object obj = psobject.Properties["hasInternet"].Value;
					if (obj != null)
					{
						result = Convert.ToBoolean(obj);
						this.Log(1, "Value not null:" + result);
					}
					else
					{
						this.Log(1, "else value");
						// An object without a hasInternet value also counts as no connection.
						result = false;
					}
				}
			}
			// Each probe makes its own PowerShell instance and disposes it, so no runspace state
			// is shared between calls.
			powerShell.Streams.ClearStreams();
			powerShell.Dispose();
			return result;
		}

		/// <summary>
		/// Static and without logging, so it needs no JNI ids; false when more than one object
		/// returns or hasModule is null, otherwise the value of hasModule as Convert.ToBoolean
		/// reads it.
		/// </summary>
		public static bool checkMsonlineModule()
		{
			bool result = true;
			PSCommand pscommand = new PSCommand();
			pscommand.AddScript("$modules = @();$moduleStatus = New-Object PSObject;if (Get-Module -ListAvailable -Name msonline) {$moduleStatus | Add-Member NoteProperty -Name 'hasModule' -Value true;} else { $moduleStatus | Add-Member NoteProperty -Name 'hasModule' -Value false;}$modules += $moduleStatus;$modules|select hasModule");
			PowerShell powerShell = PowerShell.Create();
			powerShell.Commands = pscommand;
			Collection<PSObject> collection = powerShell.Invoke();
			if (collection.Count > 1)
			{
				result = false;
			}
			else
			{
				foreach (PSObject psobject in collection)
				{
					object obj = psobject.Properties["hasModule"].Value;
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
			powerShell.Streams.ClearStreams();
			powerShell.Dispose();
			return result;
		}

		/// <summary>
		/// Same shape as checkMsonlineModule, for the AzureAD module.
		/// </summary>
		public static bool checkAzureADModule()
		{
			bool result = true;
			PSCommand pscommand = new PSCommand();
			pscommand.AddScript("$modules = @();$moduleStatus = New-Object PSObject;if (Get-Module -ListAvailable -Name AzureAD) {$moduleStatus | Add-Member NoteProperty -Name 'hasModule' -Value true;} else { $moduleStatus | Add-Member NoteProperty -Name 'hasModule' -Value false;}$modules += $moduleStatus;$modules|select hasModule");
			PowerShell powerShell = PowerShell.Create();
			powerShell.Commands = pscommand;
			Collection<PSObject> collection = powerShell.Invoke();
			if (collection.Count > 1)
			{
				result = false;
			}
			else
			{
				foreach (PSObject psobject in collection)
				{
					object obj = psobject.Properties["hasModule"].Value;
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
			powerShell.Streams.ClearStreams();
			powerShell.Dispose();
			return result;
		}

		/// <summary>
		/// Used by the two-argument Log, by FillError and by PutJNIHashValue; a JNIEnv pointer is
		/// valid only on the thread it belongs to.
		/// </summary>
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

		/// <summary>
		/// The Hashtable put method that PutJNIHashValue calls.
		/// </summary>
		public unsafe _jmethodID* jMtdPutHashtable;

		public unsafe _jmethodID* jMtdPutAllHashtable;

		public unsafe _jmethodID* jMtdGetHashtable;

		public unsafe _jmethodID* jSizeHashtable;

		public unsafe _jclass* intClass;

		public unsafe _jmethodID* intValueID;

		public unsafe _jmethodID* intConID;

		/// <summary>
		/// Logger class and method id passed to Module1.Logging by Log.
		/// </summary>
		public unsafe _jclass* loggerClass;

		public unsafe _jmethodID* loggerMethodID;

		public unsafe _jclass* NativeErrClass;

		/// <summary>
		/// Method id on the error object that FillError passes to Module1.ErrorDetails.
		/// </summary>
		public unsafe _jmethodID* SetErrListID;

		public unsafe _jclass* eventDataAdapter;

		public unsafe _jmethodID* updateMethodID;

		public unsafe _jmethodID* updateData;

		public unsafe _jclass* refnativeListenerInterface;

		public unsafe _jclass* longClass;

		public unsafe _jmethodID* longConID;

		/// <summary>
		/// Read by Ews.convertJsLongArrayToList to unbox each java.lang.Long.
		/// </summary>
		public unsafe _jmethodID* longValueID;

		public unsafe _jclass* controllerClass;

		public unsafe _jmethodID* terminateMethodID;

		public unsafe _jmethodID* updateLastEventMethodID;

		public unsafe _jclass* booleanClass;

		public unsafe _jmethodID* booleanInitMID;

		/// <summary>
		/// Null until setErrorObject is called; FillError returns without reporting while it is
		/// null.
		/// </summary>
		public unsafe _jobject* errHdlr;

		public ValueType jan1st1970;

		public bool isReportStopping;
	}
}
