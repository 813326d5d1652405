/*
 * Thin static wrappers over the JNIEnv function table. They turn UTF-8 and UTF-16 text into Java
 * strings, pack jvalue arrays for static and instance calls, and release local references. Each
 * method takes the current thread's JNIEnv; CommonUtil passes the one it stored.
 */
using System;
using System.Runtime.InteropServices;

internal partial class Module1
{
	internal static unsafe _jstring* string2jstring(JNIEnv_* env, sbyte* str)
	{
		// The text is decoded to UTF-16 first because NewString takes UTF-16 units. text.Length
		// counts those units, so "é" (two UTF-8 bytes) passes a length of 1.
		string text = Marshal.PtrToStringUTF8((IntPtr)str);
		fixed (char* chars = text)
		{
			return wcstojstring(env, (ushort*)chars, text.Length);
		}
	}

	internal static unsafe _jstring* wcstojstring(JNIEnv_* env, ushort* str, int len)
	{
		return env->NewString(str, len);
	}

	internal static unsafe void Logging(JNIEnv_* env, _jclass* loggerClass, _jmethodID* loggerMethodID, int level, _jstring* logMsg)
	{
		// The slots follow the Java signature's order, an int and then a String, which matches the
		// (ILjava/lang/String;)V id that CommonUtil looks up.
		jvalue* args = stackalloc jvalue[2];
		args[0].i = level;
		args[1].l = (_jobject*)logMsg;
		env->CallStaticVoidMethodA(loggerClass, loggerMethodID, args);
	}

	internal static unsafe void DeleteLocalRef(JNIEnv_* env, _jobject* obj)
	{
		env->DeleteLocalRef(obj);
	}

	internal static unsafe void ErrorDetails(JNIEnv_* env, _jobject* errHdlr, _jmethodID* setErrListID, _jstring* key, _jstring* severityLevel, _jstring* errorCode, _jstring* module, _jstring* category, _jstring* message)
	{
		jvalue* args = stackalloc jvalue[6];
		args[0].l = (_jobject*)key;
		args[1].l = (_jobject*)severityLevel;
		args[2].l = (_jobject*)errorCode;
		args[3].l = (_jobject*)module;
		args[4].l = (_jobject*)category;
		args[5].l = (_jobject*)message;
		env->CallVoidMethodA(errHdlr, setErrListID, args);
	}

	internal static unsafe void PutHashValue(JNIEnv_* env, _jobject* hashtable, _jmethodID* putID, _jstring* key, _jstring* value)
	{
		jvalue* args = stackalloc jvalue[2];
		args[0].l = (_jobject*)key;
		args[1].l = (_jobject*)value;
		// put returns the value it replaced as a new local reference. Deleting that reference
		// keeps repeated puts from filling the local reference table.
		_jobject* previous = env->CallObjectMethodA(hashtable, putID, args);
		if (previous != null)
		{
			env->DeleteLocalRef(previous);
		}
	}

	internal static unsafe int GetArrayElementCount(JNIEnv_* env, _jarray* array)
	{
		return env->GetArrayLength(array);
	}

	internal static unsafe _jobject* GetObjectArrayElement(JNIEnv_* env, _jobjectArray* array, int index)
	{
		return env->GetObjectArrayElement(array, index);
	}
}
