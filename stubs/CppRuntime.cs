// Plain declarations of the MSVC C++/CLI runtime start-up members that Module1 names. They are
// the compiler runtime's, not this program's, and no job runs through them.
using System;

namespace CrtImplementationDetails
{
    internal class Progress { internal enum State { NotStarted, Started, Completed } }
    internal struct LanguageSupport { }
    internal class ThisModule { }

    internal class ModuleLoadException : Exception
    {
        public ModuleLoadException(string message) : base(message) { }
        public ModuleLoadException(string message, Exception innerException) : base(message, innerException) { }
    }

    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        public ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException) : base(message, innerException) { }
    }
}

namespace std
{
    internal struct _Exception_ptr { }
    internal struct _Iterator_base12 { }
    internal struct _Container_base12 { }
    internal struct _Container_proxy { }
    internal struct af { }
}

namespace msclr.interop.details
{
    internal struct StringHandleHolder { }
    internal struct WideBufferHolder { }
}

internal struct NativeBlock8 { }
internal struct _EXCEPTION_POINTERS { }

internal enum __enative_startup_state { __uninitialized, __initializing, __initialized }

internal partial class Module1
{
    internal static uint __native_dllmain_reason = uint.MaxValue;
    internal static uint __native_vcclrit_reason = uint.MaxValue;
    internal static __enative_startup_state __native_startup_state;
    internal static bool IsAppDomainLoading;
    internal static bool IsStartupPending;
    internal static bool IsDefaultDomainEntered;
    internal static bool NeedsCExit;
    internal static int ActiveCallCount;
    internal static unsafe delegate*<void>* ExitListBegin;
    internal static unsafe delegate*<void>* ExitListEnd;
    internal static ulong ExitListSize;
    private static object lockObject;

    /// <summary>
    /// Both return a fixed false here. In the C++/CLI runtime they report whether the module has
    /// per-process or native initializers to run, so the start-up paths that depend on them are
    /// never taken.
    /// </summary>
    internal static bool HasPerProcess() => false;
    internal static bool HasNative() => false;
    internal static void InitializeDefaultDomain() { }
    internal static void UninitializeDefaultDomain() { }
    internal static void _app_exit_callback() { }
    internal static void _exit_callback() { }
    internal static unsafe void InitializeLanguageSupport(CrtImplementationDetails.LanguageSupport* e) { }
    internal static void AssignHandleValue(object value) { lockObject = value; }
    internal static object GetLockObject() => lockObject;
    internal static void DestroyHandleValue() { lockObject = null; }
    internal static unsafe string ConvertAnsiToString(sbyte* str, ulong count) => new string(str, 0, (int)count);
}
