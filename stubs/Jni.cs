// Stand-in for the JDK's jni.h: the opaque JNI reference types, jvalue, and JNIEnv_ and JavaVM_,
// the pointers to the JNI and invocation function tables, with the member functions this code
// calls. Each member calls its slot of the table (indices as in jni.h's JNINativeInterface_ and
// JNIInvokeInterface_).
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// Empty structs give each JNI reference kind its own pointer type, so a _jclass* cannot be passed
/// where a _jstring* is expected without a cast.
/// </summary>
public struct _jobject { }
public struct _jstring { }
public struct _jclass { }
public struct _jarray { }
public struct _jobjectArray { }
public struct _jmethodID { }

/// <summary>
/// Only the int, long and object members are declared; jni.h's jvalue union also has boolean, byte,
/// char, short, float and double members, all at offset 0 in the same 8 bytes.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
public unsafe struct jvalue
{
    [FieldOffset(0)] public int i;
    [FieldOffset(0)] public long j;
    [FieldOffset(0)] public _jobject* l;
}

public unsafe struct JNIEnv_
{
    public void** functions;

    private JNIEnv_* Self => (JNIEnv_*)Unsafe.AsPointer(ref this);

    public _jclass* FindClass(sbyte* name) => ((delegate* unmanaged<JNIEnv_*, sbyte*, _jclass*>)functions[6])(Self, name);
    public _jobject* NewGlobalRef(_jobject* obj) => ((delegate* unmanaged<JNIEnv_*, _jobject*, _jobject*>)functions[21])(Self, obj);
    public void DeleteGlobalRef(_jobject* obj) => ((delegate* unmanaged<JNIEnv_*, _jobject*, void>)functions[22])(Self, obj);
    public void DeleteLocalRef(_jobject* obj) => ((delegate* unmanaged<JNIEnv_*, _jobject*, void>)functions[23])(Self, obj);
    public _jobject* NewObjectA(_jclass* cls, _jmethodID* id, jvalue* args) => ((delegate* unmanaged<JNIEnv_*, _jclass*, _jmethodID*, jvalue*, _jobject*>)functions[30])(Self, cls, id, args);
    public _jmethodID* GetMethodID(_jclass* cls, sbyte* name, sbyte* sig) => ((delegate* unmanaged<JNIEnv_*, _jclass*, sbyte*, sbyte*, _jmethodID*>)functions[33])(Self, cls, name, sig);
    public _jobject* CallObjectMethodA(_jobject* obj, _jmethodID* id, jvalue* args) => ((delegate* unmanaged<JNIEnv_*, _jobject*, _jmethodID*, jvalue*, _jobject*>)functions[36])(Self, obj, id, args);
    public byte CallBooleanMethodA(_jobject* obj, _jmethodID* id, jvalue* args) => ((delegate* unmanaged<JNIEnv_*, _jobject*, _jmethodID*, jvalue*, byte>)functions[39])(Self, obj, id, args);
    public int CallIntMethodA(_jobject* obj, _jmethodID* id, jvalue* args) => ((delegate* unmanaged<JNIEnv_*, _jobject*, _jmethodID*, jvalue*, int>)functions[51])(Self, obj, id, args);
    public long CallLongMethodA(_jobject* obj, _jmethodID* id, jvalue* args) => ((delegate* unmanaged<JNIEnv_*, _jobject*, _jmethodID*, jvalue*, long>)functions[54])(Self, obj, id, args);
    public void CallVoidMethodA(_jobject* obj, _jmethodID* id, jvalue* args) => ((delegate* unmanaged<JNIEnv_*, _jobject*, _jmethodID*, jvalue*, void>)functions[63])(Self, obj, id, args);
    public _jmethodID* GetStaticMethodID(_jclass* cls, sbyte* name, sbyte* sig) => ((delegate* unmanaged<JNIEnv_*, _jclass*, sbyte*, sbyte*, _jmethodID*>)functions[113])(Self, cls, name, sig);
    public void CallStaticVoidMethodA(_jclass* cls, _jmethodID* id, jvalue* args) => ((delegate* unmanaged<JNIEnv_*, _jclass*, _jmethodID*, jvalue*, void>)functions[143])(Self, cls, id, args);
    public _jstring* NewString(ushort* chars, int len) => ((delegate* unmanaged<JNIEnv_*, ushort*, int, _jstring*>)functions[163])(Self, chars, len);
    public int GetStringLength(_jstring* str) => ((delegate* unmanaged<JNIEnv_*, _jstring*, int>)functions[164])(Self, str);
    public ushort* GetStringChars(_jstring* str, byte* isCopy) => ((delegate* unmanaged<JNIEnv_*, _jstring*, byte*, ushort*>)functions[165])(Self, str, isCopy);
    public void ReleaseStringChars(_jstring* str, ushort* chars) => ((delegate* unmanaged<JNIEnv_*, _jstring*, ushort*, void>)functions[166])(Self, str, chars);
    public _jstring* NewStringUTF(sbyte* utf) => ((delegate* unmanaged<JNIEnv_*, sbyte*, _jstring*>)functions[167])(Self, utf);
    public int GetArrayLength(_jarray* array) => ((delegate* unmanaged<JNIEnv_*, _jarray*, int>)functions[171])(Self, array);
    public _jobject* GetObjectArrayElement(_jobjectArray* array, int index) => ((delegate* unmanaged<JNIEnv_*, _jobjectArray*, int, _jobject*>)functions[173])(Self, array, index);
    public int GetJavaVM(JavaVM_** vm) => ((delegate* unmanaged<JNIEnv_*, JavaVM_**, int>)functions[219])(Self, vm);
}

/// <summary>
/// jni.h's JavaVM: a thread that the JVM did not start attaches to it to get its own JNIEnv.
/// </summary>
public unsafe struct JavaVM_
{
    public void** functions;

    private JavaVM_* Self => (JavaVM_*)Unsafe.AsPointer(ref this);

    public int AttachCurrentThread(JNIEnv_** env, void* args) => ((delegate* unmanaged<JavaVM_*, JNIEnv_**, void*, int>)functions[4])(Self, env, args);
    public int DetachCurrentThread() => ((delegate* unmanaged<JavaVM_*, int>)functions[5])(Self);
}
