/*
 * Converts between .NET and Java values for the PowerShell collectors, using JNI class and method
 * ids that it caches. InitializeJNIIDs must run first: it stores the JNIEnv and every id the other
 * methods use, which ties an instance to the thread and native call that built it. Strings cross
 * in both directions as UTF-16. Hashtables, ArrayLists and Integers are made through cached
 * constructors. Rows reach Java one at a time through updateData, and errors go through
 * setErrList. Java references that a helper only reads are deleted once read; the objects it
 * creates are returned as local references for the caller to release.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using msclr.interop;

namespace PowershellData
{
	public partial class CommonUtil
	{
		public CommonUtil()
		{
		}

		/// <summary>
		/// Looks up the Java classes and method ids that the native code calls. The ids belong to
		/// the calling thread's JNIEnv, so each entry point builds its own object.
		/// </summary>
		public unsafe void InitializeJNIIDs(JNIEnv_* jniEnv)
		{
			this.env = jniEnv;
			// FindClass returns local references, which JNI frees when the native call returns.
			// The stored classes are therefore usable only within the call that ran this method.
			this.loggerClass = jniEnv->FindClass(Utf8("com/welrerel/erp/server/datacollection/NativeLogger"u8));
			// The static log takes an int level and then a String, in the order Module1.Logging
			// packs them.
			this.loggerMethodID = jniEnv->GetStaticMethodID(this.loggerClass, Utf8("log"u8), Utf8("(ILjava/lang/String;)V"u8));
			this.NativeErrClass = jniEnv->FindClass(Utf8("com/welrerel/erp/server/datacollection/NativeException"u8));
			// setErrList takes six Strings in the order Module1.ErrorDetails packs them: key,
			// severity, code, module, category, message.
			this.SetErrListID = jniEnv->GetMethodID(this.NativeErrClass, Utf8("setErrList"u8), Utf8("(Ljava/lang/String;Ljava/lang/String;Ljava/lang/String;Ljava/lang/String;Ljava/lang/String;Ljava/lang/String;)V"u8));
			this.refnativeListenerInterface = jniEnv->FindClass(Utf8("com/welrerel/erp/server/datacollection/NativeListener"u8));
			this.updateData = jniEnv->GetMethodID(this.refnativeListenerInterface, Utf8("updateData"u8), Utf8("(Ljava/util/Hashtable;)V"u8));
			this.jClHashtable = jniEnv->FindClass(Utf8("java/util/Hashtable"u8));
			this.jConHashtable = jniEnv->GetMethodID(this.jClHashtable, Utf8("<init>"u8), Utf8("()V"u8));
			this.jMtdPutHashtable = jniEnv->GetMethodID(this.jClHashtable, Utf8("put"u8), Utf8("(Ljava/lang/Object;Ljava/lang/Object;)Ljava/lang/Object;"u8));
			this.jMtdGetHashtable = jniEnv->GetMethodID(this.jClHashtable, Utf8("get"u8), Utf8("(Ljava/lang/Object;)Ljava/lang/Object;"u8));
			this.listClass = jniEnv->FindClass(Utf8("java/util/ArrayList"u8));
			this.listConID = jniEnv->GetMethodID(this.listClass, Utf8("<init>"u8), Utf8("()V"u8));
			this.listAddID = jniEnv->GetMethodID(this.listClass, Utf8("add"u8), Utf8("(Ljava/lang/Object;)Z"u8));
			this.listSizeID = jniEnv->GetMethodID(this.listClass, Utf8("size"u8), Utf8("()I"u8));
			this.listGetID = jniEnv->GetMethodID(this.listClass, Utf8("get"u8), Utf8("(I)Ljava/lang/Object;"u8));
			this.intClass = jniEnv->FindClass(Utf8("java/lang/Integer"u8));
			this.intConID = jniEnv->GetMethodID(this.intClass, Utf8("<init>"u8), Utf8("(I)V"u8));
			this.propClass = jniEnv->FindClass(Utf8("java/util/Properties"u8));
			this.propGetPropertyID = jniEnv->GetMethodID(this.propClass, Utf8("getProperty"u8), Utf8("(Ljava/lang/String;)Ljava/lang/String;"u8));
			this.longClass = jniEnv->FindClass(Utf8("java/lang/Long"u8));
			this.longValueID = jniEnv->GetMethodID(this.longClass, Utf8("longValue"u8), Utf8("()J"u8));
		}

		private static unsafe sbyte* Utf8(ReadOnlySpan<byte> text)
		{
			// UTF-8 literals are stored null-terminated in the assembly's data, so the pointer stays valid.
			return (sbyte*)Unsafe.AsPointer(ref MemoryMarshal.GetReference(text));
		}

		public unsafe String ConvertJStringToCSString(_jstring* jstr)
		{
			if (jstr == null)
			{
				return null;
			}
			// The chars are not null-terminated, so the length comes from GetStringLength.
			// ReleaseStringChars must follow whether JNI pinned or copied them.
			ushort* chars = this.env->GetStringChars(jstr, null);
			String result = new String((char*)chars, 0, this.env->GetStringLength(jstr));
			this.env->ReleaseStringChars(jstr, chars);
			return result;
		}

		public unsafe List<String> convertJsObjArrayToList(_jobjectArray* array)
		{
			List<String> result = new List<String>();
			// A null array gives an empty list. A null element gives a null entry, so ["a", null]
			// becomes ["a", null].
			int length = array == null ? 0 : Module1.GetArrayElementCount(this.env, (_jarray*)array);
			for (int i = 0; i < length; i++)
			{
				_jstring* element = (_jstring*)Module1.GetObjectArrayElement(this.env, array, i);
				result.Add(this.ConvertJStringToCSString(element));
				// Each element's local reference is deleted inside the loop. JNI guarantees only a
				// small local reference table per call, and a long array would otherwise fill it.
				if (element != null)
				{
					Module1.DeleteLocalRef(this.env, (_jobject*)element);
				}
			}
			return result;
		}

		/// <summary>
		/// Reads one entry of a java.util.Properties, such as the userName of domainCredentials.
		/// </summary>
		public unsafe String GetJNIPropertyValue(_jobject* properties, String key)
		{
			if (properties == null)
			{
				return null;
			}
			// One jvalue serves as the argument array for the single-parameter getProperty. The
			// key's Java string is deleted as soon as the call returns.
			jvalue arg = default;
			arg.l = (_jobject*)this.ConvertCSStringToJString(key);
			_jstring* value = (_jstring*)this.env->CallObjectMethodA(properties, this.propGetPropertyID, &arg);
			Module1.DeleteLocalRef(this.env, arg.l);
			String result = this.ConvertJStringToCSString(value);
			if (value != null)
			{
				Module1.DeleteLocalRef(this.env, (_jobject*)value);
			}
			return result;
		}

		/// <summary>
		/// The credential of domainCredentials as domainName\userName, or null when it names no user.
		/// </summary>
		public unsafe PSCredential GetJNICredential(_jobject* domainCredentials)
		{
			String userName = this.GetJNIPropertyValue(domainCredentials, "userName");
			// A null or empty userName yields no credential at all, whatever the other entries
			// hold.
			if (userName == null || userName.Equals(""))
			{
				return null;
			}
			String domainName = this.GetJNIPropertyValue(domainCredentials, "domainName");
			SecureString password = new SecureString();
			// A missing password becomes an empty SecureString.
			foreach (char c in this.GetJNIPropertyValue(domainCredentials, "password") ?? "")
			{
				password.AppendChar(c);
			}
			// Example: domainName CORP and userName svc give CORP\svc. An empty or missing
			// domainName gives just svc.
			return new PSCredential(String.IsNullOrEmpty(domainName) ? userName : domainName + "\\" + userName, password);
		}

		public unsafe _jstring* ConvertCSStringToJString(String value)
		{
			fixed (char* chars = value)
			{
				// value.Length is in UTF-16 units, which NewString expects. The returned local
				// reference belongs to the caller.
				return Module1.wcstojstring(this.env, (ushort*)chars, value.Length);
			}
		}

		public unsafe _jobject* NewJNIHashtable()
		{
			// The args pointer is null because the cached constructors of Hashtable and ArrayList
			// take no arguments.
			return this.env->NewObjectA(this.jClHashtable, this.jConHashtable, null);
		}

		public unsafe _jobject* NewJNIList()
		{
			return this.env->NewObjectA(this.listClass, this.listConID, null);
		}

		public unsafe _jobject* NewJNIInteger(int value)
		{
			jvalue arg = default;
			arg.i = value;
			// The int is boxed through the Integer(int) constructor id cached in InitializeJNIIDs.
			return this.env->NewObjectA(this.intClass, this.intConID, &arg);
		}

		public unsafe void AddJNIListValue(_jobject* list, _jobject* value)
		{
			jvalue arg = default;
			arg.l = value;
			// ArrayList.add always returns true, so its boolean result is dropped.
			this.env->CallBooleanMethodA(list, this.listAddID, &arg);
		}

		/// <summary>
		/// Hands one row to the listener's updateData as soon as it is made.
		/// </summary>
		public unsafe void UpdateJNIListener(_jobject* listener, _jobject* row)
		{
			jvalue arg = default;
			arg.l = row;
			this.env->CallVoidMethodA(listener, this.updateData, &arg);
		}

		public unsafe void FillError(String key, String severityLevel, String errorCodeStr, String Module, String category, String message)
		{
			marshal_context marshal_context = new marshal_context();
			// key, severityLevel and Module become native char strings owned by marshal_context,
			// valid only until Dispose below. The other three pass as .NET strings.
			this.FillError(marshal_context.Marshal_AsSByte(key), marshal_context.Marshal_AsSByte(severityLevel), errorCodeStr, marshal_context.Marshal_AsSByte(Module), category, message);
			marshal_context.Dispose();
		}
	}
}
