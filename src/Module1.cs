internal partial class Module1 {
    /// <summary>
    /// Tracks the application-exit stage, and ResetAppExitState returns it to NotStarted.
    /// FixedAddressValueType keeps this static value at one address for its whole lifetime, so
    /// native code that holds a pointer to it keeps pointing at the live value.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static CrtImplementationDetails.Progress.State AppExitState;

    /// <summary>
    /// Flag that ResetExitHandled clears to false; like the other fixed-address statics here, it
    /// keeps a stable address that native code can point at.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static bool ExitHandled;

    /// <summary>
    /// Tracks the initialization stage, and ResetInitProgress puts it back to NotStarted.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static CrtImplementationDetails.Progress.State InitProgress;

    /// <summary>
    /// Tracks the unload stage, and ResetUnloadProgress puts it back to NotStarted.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static CrtImplementationDetails.Progress.State UnloadProgress;

    /// <summary>
    /// Holds 0 until the first unload notification swaps it to 1 in OnAppDomainUnload.
    /// ResetUnloadGuard sets it back to 0, after which the next notification would run the exit
    /// callback again.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static int UnloadGuard;

    /// <summary>
    /// OnAppDomainUnload does nothing while this is 0, so it must be set before unload
    /// notifications can run the exit callback. ResetUnloadEventsFlag clears it to 0.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static int UnloadEventsRegistered;

    /// <summary>
    /// Tracks the default-domain stage, and ResetDefaultDomainProgress returns it to NotStarted.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static CrtImplementationDetails.Progress.State DefaultDomainProgress;

    /// <summary>
    /// Capacity of the per-appdomain exit list, counted in entries rather than bytes.
    /// _initatexit_app_domain sets it to 32, which matches its 256-byte buffer of 8-byte pointers.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static ulong __exit_list_size_app_domain;

    /// <summary>
    /// Start of the per-appdomain exit list, stored as the result of EncodePointer. It has to go
    /// through DecodePointer before it can be used as an address.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static unsafe delegate*<void>* __onexitbegin_app_domain;

    /// <summary>
    /// End of the per-appdomain exit list, also stored encoded. It starts equal to the begin
    /// pointer, so the two being equal means the list holds no entries.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static unsafe delegate*<void>* __onexitend_app_domain;

    /// <summary>
    /// Counts the holders of the shared lock object. IncrementLockDepth restarts it at 0 when it
    /// creates the object, and DecrementLockDepth and ReleaseLockDepth destroy the object when the
    /// count falls back to 0.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static int LockDepth;

    /// <summary>
    /// A GCHandle stored as a raw pointer. GetHandleValueType turns it back into a GCHandle when it
    /// is non-null, and SetHandleValue and IncrementLockDepth set it to null before a new value is
    /// assigned.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static unsafe void* ValueHandle;

    /// <summary>
    /// Windows API that reverses EncodePointer. The begin and end pointers of the exit lists are
    /// kept in encoded form and must pass through this call before they are dereferenced.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("KERNEL32.dll", EntryPoint = "DecodePointer")]
    [System.Security.SecurityCritical]
    [System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* DecodePointer(void* Ptr);

    /// <summary>
    /// C runtime import that returns the encoded form of a null pointer. Comparing against it lets
    /// an encoded pointer be checked for null without decoding it first.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("MSVCR100.dll", EntryPoint = "_encoded_null", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Security.SecurityCritical]
    [System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
    public static extern unsafe void* _encoded_null();

    /// <summary>
    /// Windows API that _initatexit_m and _initatexit_app_domain use to store the start of a new
    /// exit list in encoded form.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("KERNEL32.dll", EntryPoint = "EncodePointer")]
    [System.Security.SecurityCritical]
    [System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* EncodePointer(void* Ptr);

    /// <summary>
    /// Binds the C runtime free. ReleaseStringHandle and FreeWideBuffer both route through it, so
    /// every buffer they release must have come from AllocateNative, which uses the same runtime
    /// library.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("MSVCR100.dll", EntryPoint = "free", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void FreeNative(void* p0);

    /// <summary>
    /// Windows conversion from UTF-16 to a multibyte code page. It takes raw pointers and int
    /// lengths, so callers must pass explicit sizes that fit in an int.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("KERNEL32.dll", EntryPoint = "WideCharToMultiByte", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int WideCharToMultiByte(uint p0, uint p1, char* p2, int p3, sbyte* p4, int p5, sbyte* p6, int* p7);

    /// <summary>
    /// Binds the C runtime malloc with a ulong size. It returns null when the request cannot be
    /// met, which is the outcome for the ulong.MaxValue size that AllocateWideBuffer uses when
    /// doubling would overflow.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("MSVCR100.dll", EntryPoint = "malloc", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* AllocateNative(ulong p0);

    /// <summary>
    /// Runtime routine that CopyExceptionPtr calls to copy the second exception-pointer object into
    /// the first.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("MSVCR100.dll", EntryPoint = "__ExceptionPtrCopy", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void __ExceptionPtrCopy(void* p0, void* p1);

    /// <summary>
    /// Counts UTF-16 characters up to the null terminator, without counting the terminator itself.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("MSVCR100.dll", EntryPoint = "wcslen", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe ulong wcslen(char* p0);

    /// <summary>
    /// MeasureWideCharCount calls this with a null output buffer and a zero size. In that form it
    /// returns the number of wide characters the conversion needs and writes nothing.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("KERNEL32.dll", EntryPoint = "MultiByteToWideChar", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int MultiByteToWideChar(uint p0, uint p1, sbyte* p2, int p3, char* p4, int p5);

    /// <summary>
    /// Counts bytes up to the null terminator. ConvertSbytePtrToString uses the result as the
    /// length of the text to convert.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("MSVCR100.dll", EntryPoint = "strlen", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe ulong strlen(sbyte* p0);

    /// <summary>
    /// Declared with no EntryPoint, so the method name itself is the symbol looked up in the
    /// runtime library.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("MSVCR100.dll")]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* _getFiberPtrId();

    /// <summary>
    /// C runtime routine that takes a message code and ends the process, so a call to it does not
    /// return to the caller.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("MSVCR100.dll", EntryPoint = "_amsg_exit", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern void _amsg_exit(int p0);

    /// <summary>
    /// Also bound by its own name. It sets up the runtime's stack-protection cookie.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("MSVCR100.dll")]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern void __security_init_cookie();

    /// <summary>
    /// Windows Sleep, which takes its delay in milliseconds.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("KERNEL32.dll", EntryPoint = "Sleep", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern void Sleep(uint p0);

    /// <summary>
    /// Runs the C runtime's exit-time cleanup without ending the process. ExitCallbackHandler calls
    /// it only while NeedsCExit is set and then clears that flag.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("MSVCR100.dll", EntryPoint = "_cexit", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern void _cexit();

    /// <summary>
    /// Exception filter routine that takes Windows exception pointers and returns an int filter
    /// decision.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("MSVCR100.dll", EntryPoint = "__FrameUnwindFilter", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

    /// <summary>
    /// Copies the second exception pointer into the first through the runtime routine, then returns
    /// the destination so calls can be chained like an assignment.
    /// </summary>
    [System.Runtime.CompilerServices.SpecialName]
    internal static unsafe std._Exception_ptr* CopyExceptionPtr(std._Exception_ptr* e, std._Exception_ptr* _Rhs) {
        __ExceptionPtrCopy((void*)e, (void*)_Rhs);
        return e;
    }

    /// <summary>
    /// Both arguments are read as blocks whose first pointer-sized field holds a container proxy.
    /// Copying that field links the iterator to the same proxy the container uses.
    /// </summary>
    internal static unsafe void AttachIteratorToContainer(std._Iterator_base12* e, std._Container_base12* _Parent) {
        if (_Parent != null) {
            // The iterator adopts the container's proxy pointer; a null parent leaves the iterator
            // unchanged.
            std._Container_proxy* proxy = *(std._Container_proxy**)_Parent;
            *(std._Container_proxy**)e = proxy;
        }
    }

    /// <summary>
    /// Returns its first argument unchanged and does not read the second.
    /// </summary>
    [System.Runtime.CompilerServices.SpecialName]
    internal static unsafe std.af* PassThroughAf(std.af* e, std.af* s) {
        return e;
    }

    /// <summary>
    /// Column names are copied into managed strings one by one, and each local reference is deleted
    /// right away so long column arrays do not exhaust the JNI local reference table.
    /// </summary>
    [System.Runtime.InteropServices.UnmanagedCallersOnly]
    internal static unsafe _jobject* Java_com_welrerel_erp_server_datacollection_powershell_PSNativeHandler_executeSearchMailboxLogs(JNIEnv_* jniEnv, _jobject* javaObject, _jstring* serverName, _jstring* connectionUri, _jobject* domainCredentials, _jobjectArray* oldIdentities, _jobjectArray* colList, _jobject* mailboxUpnList, _jobject* nativeException, _jobject* callbacklist, _jobject* mbxNames, _jobject* startDates, _jobject* endDates, _jstring* command) {
        // The connection, the column list and the command details are built in this order, each
        // step using the previous one. The connection has to exist first because it converts every
        // Java string.
        PowershellData.Powershell powershell = null;
        int index;
        _jstring* column;
        System.Collections.Generic.List<string> strings = null;
        PowershellData.CmdletDetails cmdetail = null;
        // Uses the same constructor overload as executeSearchAdminAuditLogs. This call puts the
        // mailbox UPN list in the slot after the credentials and leaves the next slot null, while
        // the audit search does the reverse.
        powershell = new PowershellData.Powershell(jniEnv, serverName, connectionUri, domainCredentials, mailboxUpnList, null, nativeException, callbacklist);

        // Old identities are set before the search runs, so the executor has them when it begins.
        powershell.setOldIdentities(oldIdentities);

        // Every index adds exactly one entry, even when the array element is null, so the list
        // length always equals the Java array length. Example: an array of three names gives a
        // three-entry list in the same order.
        strings = new System.Collections.Generic.List<string>();
        _jobject* result;
        // The array length is read once before the loop, and each index is fetched and converted
        // separately.
        int length = GetArrayElementCount(jniEnv, (_jarray*)colList);
        for (index = 0; index < length; index++) {
            column = (_jstring*)GetObjectArrayElement(jniEnv, colList, index);
            strings.Add(powershell.ConvertJStringToCSString(column));
            if (column != null) {
                DeleteLocalRef(jniEnv, (_jobject*)column);
            }
        }

        // Names Identity, StartDate and EndDate as the parameters that each mailbox name and date
        // pair from the Java lists fills in.
        cmdetail = new PowershellData.CmdletDetails(powershell.ConvertJStringToCSString(command), strings, "Identity", "StartDate", "EndDate");

        // The result is returned as a local reference to the Java caller.
        result = powershell.executeSearchCmdAsync(cmdetail, mbxNames, startDates, endDates, 0);

        return result;
    }

    /// <summary>
    /// Column names are fixed here rather than read from Java, unlike the handlers that copy a
    /// column array.
    /// </summary>
    [System.Runtime.InteropServices.UnmanagedCallersOnly]
    internal static unsafe void Java_com_welrerel_erp_server_datacollection_powershell_PSNativeHandler_getPublicFolderSize(JNIEnv_* jniEnv, _jobject* javaObject, _jstring* connectserverName, _jstring* connectionUri, _jstring* serverParam, _jstring* command, _jobject* domainCredentials, _jobject* nativeListener, _jobject* nativeException, _jstring* emsSnapIn, byte createSession) {
        PowershellData.Powershell powershell = null;
        System.Collections.Generic.List<string> strings = null;
        PowershellData.CmdletDetails cmdlist = null;
        // This overload forwards createSession unchanged from Java, together with the listener and
        // the snap-in name. Most other handlers here pass 0 for createSession.
        powershell = new PowershellData.Powershell(jniEnv, connectserverName, connectionUri, domainCredentials, createSession, nativeException, nativeListener, emsSnapIn);

        strings = new System.Collections.Generic.List<string>();
        strings.Add("Name");
        strings.Add("ItemCount");
        strings.Add("TotalItemSize");
        strings.Add("LastModificationTime");
        strings.Add("EntryID");
        // This two-argument CmdletDetails form carries only the command text and the columns. It
        // names no parameters to fill in, unlike the search, replica and array handlers.
        cmdlist = new PowershellData.CmdletDetails(powershell.ConvertJStringToCSString(command), strings);

        // Remote sessions use the async cmdlet path; a local snap-in session uses the dedicated
        // public folder size routine.
        if (powershell.isRemoteShell) {
            powershell.ExecuteCmdletAsync(cmdlist);
        } else {
            powershell.getPublicFolderSize(cmdlist);
        }
    }

    [System.Runtime.InteropServices.UnmanagedCallersOnly]
    internal static unsafe void Java_com_welrerel_erp_server_datacollection_powershell_PSNativeHandler_getPublicFolderReplicas(JNIEnv_* jniEnv, _jobject* javaObject, _jstring* connectserverName, _jstring* connectionUri, _jstring* serverParam, _jobject* domainCredentials, _jobject* psListener, _jobject* nativeException, _jobject* templateValues, _jobject* sourceListener, _jstring* command, byte createSession) {
        PowershellData.Powershell powershell = null;
        System.Collections.Generic.List<string> strings = null;
        PowershellData.CmdletDetails cmdlist = null;
        // psListener goes to the constructor and sourceListener goes to executeCmdLets, so the two
        // listeners stay in separate roles. No snap-in name is passed.
        powershell = new PowershellData.Powershell(jniEnv, connectserverName, connectionUri, domainCredentials, createSession, nativeException, psListener, null);

        strings = new System.Collections.Generic.List<string>();
        strings.Add("Replicas");
        strings.Add("ParentPath");
        strings.Add("EntryID");
        // Identity is filled from EntryID values taken from the template values for each run.
        cmdlist = new PowershellData.CmdletDetails(powershell.ConvertJStringToCSString(command), strings, "Identity", "EntryID");

        // templateValues supplies the EntryID values that fill the Identity parameter, and
        // sourceListener is passed along with them.
        powershell.executeCmdLets(cmdlist, templateValues, sourceListener, 0);
    }

    [System.Runtime.InteropServices.UnmanagedCallersOnly]
    internal static unsafe void Java_com_welrerel_erp_server_datacollection_powershell_PSNativeHandler_executeCommand(JNIEnv_* jniEnv, _jobject* javaObject, _jstring* connectserverName, _jstring* connectionUri, _jstring* command, _jobjectArray* jcolumns, _jobject* domainCredentials, _jobject* nativeListener, _jobject* nativeException, _jstring* emsSnapIn) {
        PowershellData.Powershell powershell = null;

        // Passes a createSession value of zero and no listener here; results go to nativeListener
        // on the call itself.
        powershell = new PowershellData.Powershell(jniEnv, connectserverName, connectionUri, domainCredentials, (byte)0, nativeException, null, emsSnapIn);

        // The Java column array is passed on unconverted, unlike the handlers above that copy
        // names into a List<string> first.
        powershell.executeCommand(command, jcolumns, nativeListener);
    }

    [System.Runtime.InteropServices.UnmanagedCallersOnly]
    internal static unsafe void Java_com_welrerel_erp_server_datacollection_powershell_PSNativeHandler_executeArchiveCommand(JNIEnv_* jniEnv, _jobject* javaObject, _jstring* connectserverName, _jstring* connectionUri, _jobjectArray* mbxDNArray, _jobjectArray* columns, _jobjectArray* pipelineColumns, _jobject* domainCredentials, _jobject* nativeListener, _jobject* nativeException, _jstring* emsSnapIn, byte createSession) {
        PowershellData.Powershell powershell = null;

        // createSession comes from Java here and the constructor gets no listener. nativeListener
        // goes only to executeArchiveCommand.
        powershell = new PowershellData.Powershell(jniEnv, connectserverName, connectionUri, domainCredentials, createSession, nativeException, null, emsSnapIn);

        // Three Java arrays are passed on as given: the mailbox DNs, the output columns and the
        // pipeline columns.
        powershell.executeArchiveCommand(mbxDNArray, columns, pipelineColumns, nativeListener);
    }

    [System.Runtime.InteropServices.UnmanagedCallersOnly]
    internal static unsafe void Java_com_welrerel_erp_server_datacollection_powershell_PSNativeHandler_getRoomDetails(JNIEnv_* jniEnv, _jobject* javaObject, _jobjectArray* jmbxarray, _jstring* connectserverName, _jstring* connectionUri, _jstring* serverParam, _jstring* serverVersion, _jobject* domainCredentials, _jobject* nativeListener, _jobject* nativeException, _jobjectArray* jcolumns, _jstring* emsSnapIn) {
        PowershellData.Powershell powershell = null;

        // The constructor receives only the connection server name and URI. serverParam and
        // serverVersion are passed on the getRoomDetails call instead.
        powershell = new PowershellData.Powershell(jniEnv, connectserverName, connectionUri, domainCredentials, (byte)0, nativeException, null, emsSnapIn);

        powershell.getRoomDetails(jmbxarray, serverParam, serverVersion, nativeListener, jcolumns);
    }

    [System.Runtime.InteropServices.UnmanagedCallersOnly]
    internal static unsafe void Java_com_welrerel_erp_server_datacollection_powershell_PSNativeHandler_executeStatisticsCommand(JNIEnv_* jniEnv, _jobject* javaObject, _jstring* connectserverName, _jstring* connectionUri, _jobjectArray* jmbxarray, _jobjectArray* jcolumns, _jobject* domainCredentials, _jobject* nativeListener, _jobject* nativeException, _jstring* emsSnapIn, byte createSession) {
        PowershellData.Powershell powershell = null;

        powershell = new PowershellData.Powershell(jniEnv, connectserverName, connectionUri, domainCredentials, createSession, nativeException, null, emsSnapIn);

        // connectserverName is used both to connect and again as an argument to the statistics
        // command.
        powershell.executeStatisticsCommand(connectserverName, jmbxarray, jcolumns, nativeListener);
    }

    [System.Runtime.InteropServices.UnmanagedCallersOnly]
    internal static unsafe void Java_com_welrerel_erp_server_datacollection_powershell_PSNativeHandler_executeCreationCommand(JNIEnv_* jniEnv, _jobject* javaObject, _jstring* connectserverName, _jstring* connectionUri, _jobjectArray* jmbxarray, _jobjectArray* jcolumns, _jobject* domainCredentials, _jobject* nativeListener, _jobject* nativeException, _jstring* emsSnapIn, byte createSession) {
        PowershellData.Powershell powershell = null;

        powershell = new PowershellData.Powershell(jniEnv, connectserverName, connectionUri, domainCredentials, createSession, nativeException, null, emsSnapIn);

        // Same shape as the statistics handler: the connection server name is passed again to
        // executeCreationCommand along with the mailbox and column arrays.
        powershell.executeCreationCommand(connectserverName, jmbxarray, jcolumns, nativeListener);
    }

    [System.Runtime.InteropServices.UnmanagedCallersOnly]
    internal static unsafe _jobject* Java_com_welrerel_erp_server_datacollection_powershell_PSNativeHandler_executeSearchAdminAuditLogs(JNIEnv_* jniEnv, _jobject* javaObject, _jstring* serverName, _jstring* connectionUri, _jobject* domainCredentials, _jstring* jcommand, _jobjectArray* oldIdentities, _jobjectArray* colList, _jobjectArray* jselObjColList, _jobject* nativeException, _jobject* callbacklist) {
        PowershellData.Powershell powershell = null;
        int index;
        _jstring* column;
        PowershellData.CmdletDetails cmdlist = null;
        System.Collections.Generic.List<string> strings = null;
        cmdlist = null;
        // The selected-object columns are passed to the constructor so the executor can select
        // them from the output.
        powershell = new PowershellData.Powershell(jniEnv, serverName, connectionUri, domainCredentials, null, jselObjColList, nativeException, callbacklist);

        // Old identities are set before the command details are built, in the same order as
        // executeSearchMailboxLogs.
        powershell.setOldIdentities(oldIdentities);

        strings = new System.Collections.Generic.List<string>();
        _jobject* result;
        // Same column copy as executeSearchMailboxLogs: one entry per array index, and each local
        // reference is released right after it is converted.
        int length = GetArrayElementCount(jniEnv, (_jarray*)colList);
        for (index = 0; index < length; index++) {
            column = (_jstring*)GetObjectArrayElement(jniEnv, colList, index);
            strings.Add(powershell.ConvertJStringToCSString(column));
            if (column != null) {
                DeleteLocalRef(jniEnv, (_jobject*)column);
            }
        }

        // This two-argument form has no template parameters, so only the command text and the
        // columns reach the executor.
        cmdlist = new PowershellData.CmdletDetails(powershell.ConvertJStringToCSString(jcommand), strings);

        // Remote shells use the async search; a local shell uses the management snap-in variant.
        if (powershell.isRemoteShell) {
            result = powershell.execAdminAuditSearchCmdAsync(cmdlist);
        } else {
            result = powershell.execAdminAuditSearchCmdEms(cmdlist);
        }

        // Both branches assign result, so it is always set by the time this return runs.
        return result;
    }

    [System.Runtime.InteropServices.UnmanagedCallersOnly]
    internal static unsafe _jobject* Java_com_welrerel_erp_server_datacollection_powershell_PSNativeHandler_getAdminAuditLogPolicy(JNIEnv_* jniEnv, _jobject* javaObject, _jstring* serverName, _jstring* connectionUri, _jobject* domainCredentials, _jstring* jcommand, _jobjectArray* colList, _jobject* nativeException) {
        PowershellData.Powershell powershell = null;
        // Uses createSession 0, no listener and no snap-in name, the plainest connection form in
        // this class.
        powershell = new PowershellData.Powershell(jniEnv, serverName, connectionUri, domainCredentials, (byte)0, nativeException, null, null);

        // This executeCommand overload takes no listener and returns a Java object, which goes
        // back to Java unchanged.
        _jobject* result = powershell.executeCommand(jcommand, colList);

        return result;
    }

    [System.Runtime.InteropServices.UnmanagedCallersOnly]
    internal static unsafe _jobject* Java_com_welrerel_erp_server_datacollection_powershell_PSNativeHandler_executeMonitorCommandNative(JNIEnv_* jniEnv, _jobject* javaObject, _jstring* serverName, _jstring* connectionUri, _jobject* domainCredentials, _jstring* jcommand, _jobjectArray* colList, _jobject* monitorList, _jobject* nativeException, _jobject* callbacklistener) {
        PowershellData.Powershell powershell = null;
        // This overload also receives the monitor list and the callback listener, so the object
        // holds all of its inputs before either monitor method is chosen.
        powershell = new PowershellData.Powershell(jniEnv, serverName, connectionUri, domainCredentials, jcommand, colList, monitorList, nativeException, callbacklistener);

        _jobject* result;
        // The command and columns are given to the constructor, so the monitor calls take no
        // further arguments.
        if (powershell.isRemoteShell) {
            result = powershell.executeMonitorCommandAsync();
        } else {
            result = powershell.executeMonitorCommand();
        }

        return result;
    }

    [System.Runtime.InteropServices.UnmanagedCallersOnly]
    internal static unsafe _jstring* Java_com_welrerel_erp_server_datacollection_powershell_PSNativeHandler_configureUnconfigureAdminAuditLogPolicy(JNIEnv_* jniEnv, _jobject* javaObject, _jstring* serverName, _jstring* connectionUri, _jobject* domainCredentials, _jstring* jcommand, _jobject* nativeException) {
        PowershellData.Powershell powershell = null;
        powershell = new PowershellData.Powershell(jniEnv, serverName, connectionUri, domainCredentials, (byte)0, nativeException, null, null);

        // executeSetCommand returns a Java string, so this handler returns _jstring* where the
        // other handlers return an object or nothing.
        _jstring* result = powershell.executeSetCommand(jcommand);

        return result;
    }

    [System.Runtime.InteropServices.UnmanagedCallersOnly]
    internal static unsafe void Java_com_welrerel_erp_server_datacollection_powershell_PSNativeHandler_executeO365Commands(JNIEnv_* jniEnv, _jobject* javaObject, _jstring* command, _jobjectArray* jcolumns, _jobject* domainCredentials, _jobject* nativeListener, _jobject* nativeException) {
        PowershellData.O365Powershell o365Powershell = null;

        // O365Powershell is built from the credentials and the exception object only, with no
        // server name or URI, unlike Powershell.
        o365Powershell = new PowershellData.O365Powershell(jniEnv, domainCredentials, nativeException);

        o365Powershell.executeCommand(command, jcolumns, nativeListener);
    }

    [System.Runtime.InteropServices.UnmanagedCallersOnly]
    internal static unsafe _jobject* Java_com_welrerel_erp_server_datacollection_powershell_PSNativeHandler_executeO365Command(JNIEnv_* jniEnv, _jobject* javaObject, _jstring* command, _jobjectArray* jcolumns, _jobject* domainCredentials, _jobject* nativeException) {
        _jobject* result;
        PowershellData.O365Powershell o365Powershell = null;
        o365Powershell = new PowershellData.O365Powershell(jniEnv, domainCredentials, nativeException);

        _jobject* output;
        // The value passes through output and result unchanged, so Java receives exactly what
        // executeCommand returned.
        _jobject* commandResult = o365Powershell.executeCommand(command, jcolumns);
        output = commandResult;
        result = output;

        return result;
    }

    [System.Runtime.InteropServices.UnmanagedCallersOnly]
    internal static unsafe void Java_com_welrerel_erp_server_datacollection_powershell_PSNativeHandler_executeO365StatisticsCommand(JNIEnv_* jniEnv, _jobject* javaObject, _jobjectArray* jmbxarray, _jstring* jcommand, _jobjectArray* jcolumns, _jobject* domainCredentials, _jobject* nativeListener, _jobject* nativeException) {
        PowershellData.O365Powershell o365Powershell = null;

        o365Powershell = new PowershellData.O365Powershell(jniEnv, domainCredentials, nativeException);

        // This overload takes the mailbox array first, then the command text, the columns and the
        // listener.
        o365Powershell.executeCommand(jmbxarray, jcommand, jcolumns, nativeListener);
    }

    [System.Runtime.InteropServices.UnmanagedCallersOnly]
    internal static unsafe void Java_com_welrerel_erp_server_datacollection_powershell_PSNativeHandler_executeO365SyncCommand(JNIEnv_* jniEnv, _jobject* javaObject, _jobjectArray* jmbxarray, _jobjectArray* jcolumns, _jobject* domainCredentials, _jobject* nativeListener, _jobject* nativeException) {
        PowershellData.O365Powershell o365Powershell = null;

        o365Powershell = new PowershellData.O365Powershell(jniEnv, domainCredentials, nativeException);

        // No command text is passed. This overload receives only the mailbox array, the columns
        // and the listener.
        o365Powershell.executeCommand(jmbxarray, jcolumns, nativeListener);
    }

    [System.Runtime.InteropServices.UnmanagedCallersOnly]
    internal static unsafe void Java_com_welrerel_erp_server_datacollection_powershell_PSNativeHandler_rmvO365RunSpaceCache(JNIEnv_* jniEnv, _jobject* javaObject, _jobject* domainCredentials, _jobject* nativeException) {
        PowershellData.O365Powershell o365Powershell = null;

        // A fresh O365Powershell is built from the credentials only to call removeRunSpace; no
        // command runs.
        o365Powershell = new PowershellData.O365Powershell(jniEnv, domainCredentials, nativeException);

        o365Powershell.removeRunSpace();
    }

    [System.Runtime.InteropServices.UnmanagedCallersOnly]
    internal static unsafe void Java_com_welrerel_erp_server_datacollection_powershell_PSNativeHandler_executePFAdminPermissionCommand(JNIEnv_* jniEnv, _jobject* javaObject, _jstring* connectserverName, _jstring* connectionUri, _jstring* serverName, _jstring* serverVersion, _jobjectArray* jcolumns, _jobject* domainCredentials, _jobject* nativeListener, _jobject* nativeException, _jstring* emsSnapIn) {
        PowershellData.Powershell powershell = null;
        powershell = new PowershellData.Powershell(jniEnv, connectserverName, connectionUri, domainCredentials, (byte)0, nativeException, null, emsSnapIn);

        // serverName and serverVersion are passed to the permission query, separate from
        // connectserverName, which is used only to connect.
        powershell.GetPFAdminPermission(serverName, serverVersion, jcolumns, nativeListener);
    }

    [System.Runtime.InteropServices.UnmanagedCallersOnly]
    internal static unsafe void Java_com_welrerel_erp_server_datacollection_powershell_PSNativeHandler_executePFClientPermissionCommand(JNIEnv_* jniEnv, _jobject* javaObject, _jstring* connectserverName, _jstring* connectionUri, _jstring* serverName, _jstring* serverVersion, _jobjectArray* jcolumns, _jobject* domainCredentials, _jobject* nativeListener, _jobject* nativeException, _jstring* emsSnapIn) {
        PowershellData.Powershell powershell = null;
        powershell = new PowershellData.Powershell(jniEnv, connectserverName, connectionUri, domainCredentials, (byte)0, nativeException, null, emsSnapIn);

        // Same argument split as the admin-permission handler: the connection server makes the
        // connection, and serverName and serverVersion go to the query.
        powershell.GetPFClientPermission(serverName, serverVersion, jcolumns, nativeListener);
    }

    [System.Runtime.InteropServices.UnmanagedCallersOnly]
    internal static unsafe void Java_com_welrerel_erp_server_datacollection_powershell_PSNativeHandler_setCalendarpermission(JNIEnv_* jniEnv, _jobject* javaObject, _jstring* connectserverName, _jstring* connectionUri, _jobject* domainCredentials, _jobject* nativeException, _jstring* domain, _jstring* user, _jobjectArray* jmbxarray) {
        PowershellData.Powershell powershell = null;

        powershell = new PowershellData.Powershell(jniEnv, connectserverName, connectionUri, domainCredentials, (byte)0, nativeException, null, null);

        // The domain, the user and the mailbox array go straight to the connection object as Java
        // values.
        powershell.setCalendarpermission(domain, user, jmbxarray);
    }

    [System.Runtime.InteropServices.UnmanagedCallersOnly]
    internal static unsafe void Java_com_welrerel_erp_server_datacollection_powershell_PSNativeHandler_setMbxPermission(JNIEnv_* jniEnv, _jobject* javaObject, _jstring* connectserverName, _jstring* connectionUri, _jobject* domainCredentials, _jobject* nativeException, _jstring* domain, _jstring* user, _jobjectArray* jserverArray, _jobjectArray* jmbxArray) {
        PowershellData.Powershell powershell = null;

        powershell = new PowershellData.Powershell(jniEnv, connectserverName, connectionUri, domainCredentials, (byte)0, nativeException, null, null);

        // Like setCalendarpermission, but it also passes a server array ahead of the mailbox
        // array.
        powershell.setMbxPermission(domain, user, jserverArray, jmbxArray);
    }

    [System.Runtime.InteropServices.UnmanagedCallersOnly]
    internal static unsafe void Java_com_welrerel_erp_server_datacollection_powershell_PSNativeHandler_assignRolePermission(JNIEnv_* jniEnv, _jobject* javaObject, _jstring* connectserverName, _jstring* connectionUri, _jobject* domainCredentials, _jobject* nativeException, _jstring* domain, _jstring* user) {
        PowershellData.Powershell powershell = null;

        powershell = new PowershellData.Powershell(jniEnv, connectserverName, connectionUri, domainCredentials, (byte)0, nativeException, null, null);

        // Only the domain and the user are passed; there is no mailbox or server list.
        powershell.assignRolePermission(domain, user);
    }

    /// <summary>
    /// Returns the count reported by getForwardAddress to Java.
    /// </summary>
    [System.Runtime.InteropServices.UnmanagedCallersOnly]
    internal static unsafe int Java_com_welrerel_erp_server_datacollection_powershell_PSNativeHandler_getInboxRules(JNIEnv_* jniEnv, _jobject* javaObject, _jobjectArray* jmbxarray, _jstring* connectserverName, _jstring* connectionUri, _jobjectArray* jcolumns, _jobject* domainCredentials, _jobject* nativeListener, _jobject* nativeException, _jstring* emsSnapIn) {
        int result;
        PowershellData.InboxRulePowershell inboxrulepowershell = null;
        // InboxRulePowershell takes the snap-in name but no createSession flag and no listener.
        // The listener goes on the getForwardAddress call.
        inboxrulepowershell = new PowershellData.InboxRulePowershell(jniEnv, connectserverName, connectionUri, domainCredentials, nativeException, emsSnapIn);

        int forwardCount;
        // The count passes through ruleCount, forwardCount and result unchanged.
        int ruleCount = inboxrulepowershell.getForwardAddress(jmbxarray, jcolumns, nativeListener);
        forwardCount = ruleCount;
        result = forwardCount;

        return result;
    }

    [System.Runtime.InteropServices.UnmanagedCallersOnly]
    internal static unsafe void Java_com_welrerel_erp_server_datacollection_powershell_PSNativeHandler_executeArrayCommand(JNIEnv_* jniEnv, _jobject* javaObject, _jstring* connectserverName, _jstring* connectionUri, _jstring* jcommand, _jobjectArray* jcolumns, _jobject* domainCredentials, _jobject* nativeListener, _jobject* nativeException, _jobject* templateValues, _jobject* sourceListener, _jstring* emsSnapIn) {
        int index;
        PowershellData.Powershell powershell = null;
        _jstring* column;
        System.Collections.Generic.List<string> strings = null;
        PowershellData.CmdletDetails cmdlist = null;
        // nativeListener goes to the constructor and sourceListener goes to executeCmdLets, the
        // same split as getPublicFolderReplicas.
        powershell = new PowershellData.Powershell(jniEnv, connectserverName, connectionUri, domainCredentials, (byte)0, nativeException, nativeListener, emsSnapIn);

        strings = new System.Collections.Generic.List<string>();
        // Same column copy as the search handlers: one entry per index, with each local reference
        // released right after conversion.
        int length = GetArrayElementCount(jniEnv, (_jarray*)jcolumns);
        for (index = 0; index < length; index++) {
            column = (_jstring*)GetObjectArrayElement(jniEnv, jcolumns, index);
            strings.Add(powershell.ConvertJStringToCSString(column));
            if (column != null) {
                DeleteLocalRef(jniEnv, (_jobject*)column);
            }
        }
        // Identity is filled from each LegacyDN value taken from the template values.
        cmdlist = new PowershellData.CmdletDetails(powershell.ConvertJStringToCSString(jcommand), strings, "Identity", "LegacyDN");

        powershell.executeCmdLets(cmdlist, templateValues, sourceListener, 0);
    }

    [System.Runtime.InteropServices.UnmanagedCallersOnly]
    internal static unsafe void Java_com_welrerel_erp_server_datacollection_powershell_PSNativeHandler_getMailboxPermission(JNIEnv_* jniEnv, _jobject* javaObject, _jstring* connectserverName, _jstring* connectionUri, _jobjectArray* jmailboxEmailArray, _jobjectArray* jmailboxIdArray, _jobject* domainCredentials, _jobject* nativeListener, _jobject* nativeException, _jobjectArray* jcolumns, _jstring* emsSnapIn, byte createSession) {
        PowershellData.Powershell powershell = null;
        powershell = new PowershellData.Powershell(jniEnv, connectserverName, connectionUri, domainCredentials, createSession, nativeException, null, emsSnapIn);

        // createSession comes from Java. The email and id arrays are passed side by side, together
        // with the connection server name.
        powershell.getMailboxPermission(connectserverName, jmailboxEmailArray, jmailboxIdArray, jcolumns, nativeListener);
    }

    [System.Runtime.InteropServices.UnmanagedCallersOnly]
    internal static unsafe void Java_com_welrerel_erp_server_datacollection_powershell_PSNativeHandler_createTestUserMbx(JNIEnv_* jniEnv, _jobject* javaObject, _jstring* connectserverName, _jstring* connectionUri, _jobject* domainCredentials, _jstring* testUserName, _jstring* uPN, _jstring* password, _jstring* orgUnit, _jobject* nativeException) {
        PowershellData.Powershell powershell = null;

        powershell = new PowershellData.Powershell(jniEnv, connectserverName, connectionUri, domainCredentials, (byte)0, nativeException, null, null);

        // The user name, UPN, password and organizational unit are passed on as Java strings
        // together with the connection server name.
        powershell.createTestUser(connectserverName, testUserName, uPN, password, orgUnit);
    }

    /// <summary>
    /// Only builds the connection; any connect failure is reported through nativeException by the
    /// constructor, and the object is then discarded.
    /// </summary>
    [System.Runtime.InteropServices.UnmanagedCallersOnly]
    internal static unsafe void Java_com_welrerel_erp_server_datacollection_powershell_PSNativeHandler_testPowershellConnectionPS(JNIEnv_* jniEnv, _jobject* javaObject, _jstring* connectserverName, _jstring* connectionUri, _jobject* domainCredentials, _jobject* nativeException) {
        PowershellData.Powershell powershell = null;
        powershell = new PowershellData.Powershell(jniEnv, connectserverName, connectionUri, domainCredentials, (byte)0, nativeException, null, null);
    }

    /// <summary>
    /// Each call creates a fresh InvokeCmd; the runspace name is passed along to getVolume.
    /// </summary>
    [System.Runtime.InteropServices.UnmanagedCallersOnly]
    internal static unsafe _jobject* Java_com_welrerel_erp_server_datacollection_powershell_PSNativeHandler_getVolumeSizeNative(JNIEnv_* jniEnv, _jobject* javaObject, _jobject* domainCredentials, _jstring* jserverName, _jobjectArray* jdrivesName, _jobjectArray* jcolumnList, _jstring* jrunspaceName) {
        _jobject* result;
        PowershellData.InvokeCmd powershellinvokecmd = null;
        // This InvokeCmd overload takes only the JNI environment. The credentials, server and
        // runspace name go on the getVolume call.
        powershellinvokecmd = new PowershellData.InvokeCmd(jniEnv);

        _jobject* output;
        _jobject* volumes = powershellinvokecmd.getVolume(jniEnv, jserverName, jdrivesName, jcolumnList, domainCredentials, jrunspaceName);
        output = volumes;
        result = output;

        return result;
    }

    [System.Runtime.InteropServices.UnmanagedCallersOnly]
    internal static unsafe _jobject* Java_com_welrerel_erp_server_datacollection_powershell_PSNativeHandler_getCultureNative(JNIEnv_* jniEnv, _jobject* javaObject, _jobject* domainCredentials, _jstring* jserverName, _jstring* jrunspaceName) {
        _jobject* result;
        PowershellData.InvokeCmd powershellinvokecmd = null;
        // As with getVolume, the credentials and runspace name are passed per call rather than to
        // the constructor.
        powershellinvokecmd = new PowershellData.InvokeCmd(jniEnv);

        _jobject* output;
        _jobject* culture = powershellinvokecmd.getCulture(jniEnv, jserverName, domainCredentials, jrunspaceName);
        output = culture;
        result = output;

        return result;
    }

    [System.Runtime.InteropServices.UnmanagedCallersOnly]
    internal static unsafe void Java_com_welrerel_erp_server_datacollection_powershell_PSNativeHandler_getNativeCPUDetails(JNIEnv_* jniEnv, _jobject* javaObject, _jobject* domainCredentials, _jstring* serverName, _jobject* monitorList, _jobject* nativeException, _jobject* callbacklistener, _jstring* script, _jstring* jrunspaceName) {
        PowershellData.InvokeCmd powershellinvokecmd = null;
        // This InvokeCmd overload receives the credentials, the exception object, the listener and
        // the runspace name up front. getCPUDetails then needs only the server, the monitor list
        // and the script.
        powershellinvokecmd = new PowershellData.InvokeCmd(jniEnv, domainCredentials, nativeException, callbacklistener, jrunspaceName);

        powershellinvokecmd.getCPUDetails(serverName, monitorList, script);
    }

    [System.Runtime.InteropServices.UnmanagedCallersOnly]
    internal static unsafe void Java_com_welrerel_erp_server_datacollection_powershell_PSNativeHandler_getNativeMemoryDetails(JNIEnv_* jniEnv, _jobject* javaObject, _jobject* domainCredentials, _jstring* serverName, _jobject* monitorList, _jobject* nativeException, _jobject* callbacklistener, _jstring* jrunspaceName) {
        PowershellData.InvokeCmd powershellinvokecmd = null;
        // Same construction as the CPU handler, but no script is passed to getMemoryDetails.
        powershellinvokecmd = new PowershellData.InvokeCmd(jniEnv, domainCredentials, nativeException, callbacklistener, jrunspaceName);

        powershellinvokecmd.getMemoryDetails(serverName, monitorList);
    }

    [System.Runtime.InteropServices.UnmanagedCallersOnly]
    internal static unsafe void Java_com_welrerel_erp_server_datacollection_powershell_PSNativeHandler_executeSyncCommand(JNIEnv_* jniEnv, _jobject* javaObject, _jstring* connectserverName, _jstring* connectionUri, _jstring* command, _jobjectArray* jcolumns, _jobject* domainCredentials, _jobject* nativeListener, _jobject* nativeException, _jstring* emsSnapIn, _jobjectArray* deviceIdarray) {
        PowershellData.Powershell powershell = null;

        powershell = new PowershellData.Powershell(jniEnv, connectserverName, connectionUri, domainCredentials, (byte)0, nativeException, null, emsSnapIn);

        // Adds the device id array as a fourth argument to executeCommand. Otherwise it matches
        // the executeCommand handler.
        powershell.executeCommand(command, jcolumns, nativeListener, deviceIdarray);
    }

    [System.Runtime.InteropServices.UnmanagedCallersOnly]
    internal static unsafe void Java_com_welrerel_erp_server_datacollection_powershell_PSNativeHandler_executeMailboxFolderPermissionCommand(JNIEnv_* jniEnv, _jobject* javaObject, _jstring* connectserverName, _jstring* connectionUri, _jstring* serverName, _jstring* serverVersion, _jobjectArray* jcolumns, _jobjectArray* jmailboxDNArrayList, _jobjectArray* jfolderArray, _jobject* domainCredentials, _jobject* nativeListener, _jobject* nativeException, _jstring* emsSnapIn) {
        PowershellData.MailboxFoldPermPowershell mailboxFoldPermPowershell = null;

        // MailboxFoldPermPowershell is built from the connection server, URI, credentials,
        // exception object and snap-in name, with no createSession flag.
        mailboxFoldPermPowershell = new PowershellData.MailboxFoldPermPowershell(jniEnv, connectserverName, connectionUri, domainCredentials, nativeException, emsSnapIn);

        mailboxFoldPermPowershell.GetMailboxFolderPermission(serverName, serverVersion, jcolumns, jmailboxDNArrayList, jfolderArray, nativeListener);
    }

    /// <summary>
    /// Stores the new buffer in the first pointer-sized field of the holder and returns the holder
    /// itself.
    /// </summary>
    internal static unsafe msclr.interop.details.StringHandleHolder* AllocateStringHandle(msclr.interop.details.StringHandleHolder* e, ulong _size) {
        // The holder owns the buffer until ReleaseStringHandle or DetachHandle; on allocation
        // failure it holds whatever AllocateNative returned.
        sbyte* buffer = (sbyte*)AllocateNative(_size);
        *(sbyte**)e = buffer;
        return e;
    }

    /// <summary>
    /// Frees the pointer the holder stores. After DetachHandle that pointer is null, and free of
    /// null does nothing, so a detached holder releases nothing.
    /// </summary>
    internal static unsafe void ReleaseStringHandle(msclr.interop.details.StringHandleHolder* e) { FreeNative(*(void**)e); }

    /// <summary>
    /// Reads the buffer pointer without taking ownership; the holder still frees it on release.
    /// </summary>
    internal static unsafe sbyte* GetHandleValue(msclr.interop.details.StringHandleHolder* e) { return *(sbyte**)e; }

    /// <summary>
    /// Ownership passes to the caller: the holder is nulled so its release frees nothing, and the
    /// caller must free the buffer.
    /// </summary>
    internal static unsafe sbyte* DetachHandle(msclr.interop.details.StringHandleHolder* e) { sbyte* pointer = *(sbyte**)e; *(sbyte**)e = null; return pointer; }

    /// <summary>
    /// A null native pointer becomes a null string, not an empty one.
    /// </summary>
    internal static unsafe string ConvertCharPtrToString(char** _from_object) { return *_from_object == null ? null : new string(*_from_object); }

    /// <summary>
    /// Gives the same result as ConvertCharPtrToString: null stays null, and otherwise new
    /// string(char*) copies characters up to the first null character, so an embedded terminator
    /// cuts the text short.
    /// </summary>
    internal static unsafe string ConvertCharPtrStringWrapper(char** _from_object) { return ConvertCharPtrToString(_from_object); }

    /// <summary>
    /// Rejects lengths above int.MaxValue because MultiByteToWideChar takes an int count; the cast
    /// would otherwise wrap to a negative length.
    /// </summary>
    internal static unsafe ulong MeasureWideCharCount(sbyte* _str, ulong _count) { ulong result = 0; if (_count > int.MaxValue) { throw new System.ArgumentOutOfRangeException("Size of string exceeds INT_MAX."); } result = (ulong)MultiByteToWideChar(3, 0, _str, (int)_count, null, 0); if (result == 0 && _count != 0) { throw new System.ArgumentException("Conversion from MultiByte to WideChar failed.  Please check the content of the string and/or locale settings."); } result += 1; return result; }

    /// <summary>
    /// Null maps to null; otherwise the whole string up to the terminator is converted with its
    /// measured length.
    /// </summary>
    internal static unsafe string ConvertSbytePtrToString(sbyte** _from_object) { return *_from_object == null ? null : ConvertAnsiToString(*_from_object, strlen(*_from_object)); }

    /// <summary>
    /// Gives the same result as ConvertSbytePtrToString. The length passed on comes from strlen and
    /// is a byte count, not a character count.
    /// </summary>
    internal static unsafe string ConvertAnsiPtrToStringWrapper(sbyte** _from_object) { return ConvertSbytePtrToString(_from_object); }

    internal static unsafe msclr.interop.details.WideBufferHolder* AllocateWideBuffer(msclr.interop.details.WideBufferHolder* e, ulong _size) {
        ulong size = _size;
        ulong byteCount;
        // Guards the doubling against overflow: any size above 2^63 - 1 would wrap when multiplied
        // by 2, so the request is pinned to ulong.MaxValue, which the allocator cannot satisfy.
        // Example: size 10 chars gives 20 bytes.
        if (size <= long.MaxValue) {
            byteCount = size * 2;
        } else {
            byteCount = ulong.MaxValue;
        }
        // The holder keeps the buffer in its first field. FreeWideBuffer releases it and
        // GetWideBufferPointer reads it.
        char* buffer = (char*)AllocateNative(byteCount);
        *(char**)e = buffer;
        return e;
    }

    /// <summary>
    /// Frees the stored pointer but leaves it in the holder, unlike DetachHandle, so a holder must
    /// be released only once.
    /// </summary>
    internal static unsafe void FreeWideBuffer(msclr.interop.details.WideBufferHolder* e) { FreeNative(*(void**)e); }

    /// <summary>
    /// Returns the raw buffer, and the holder keeps ownership of it.
    /// </summary>
    internal static unsafe char* GetWideBufferPointer(msclr.interop.details.WideBufferHolder* e) { return *(char**)e; }

    /// <summary>
    /// uint.MaxValue marks that no DllMain reason has been recorded yet.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsModuleLoaded() { return __native_dllmain_reason != uint.MaxValue; }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsProcessAttach() { return __native_dllmain_reason == 1; }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsProcessDetach() { return __native_dllmain_reason == 0; }

    /// <summary>
    /// uint.MaxValue also means no reason has been recorded here, and any other value counts as
    /// active.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsVcclritActive() { return __native_vcclrit_reason != uint.MaxValue; }

    /// <summary>
    /// Returns true when DllMain has not reported a reason or the vcclrit path is active; otherwise
    /// true only for reasons other than process attach (1) or detach (0).
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsShutdownInProgress() {
        if (__native_dllmain_reason == uint.MaxValue) {
            return true;
        }
        if (__native_vcclrit_reason != uint.MaxValue) {
            return true;
        }
        // Example: a dllmain reason of 1 with the vcclrit reason unset passes both checks and
        // returns false, while a reason of 2 returns true.
        return __native_dllmain_reason != 1 && __native_dllmain_reason != 0;
    }

    /// <summary>
    /// Wraps both the original load failure and the exception raised while handling it.
    /// nestedException is null when the handler failure was not a System.Exception, as in
    /// HandleLoadFailureCleanup.
    /// </summary>
    internal static void ThrowHandlerFailure(System.Exception innerException, System.Exception nestedException) { throw new CrtImplementationDetails.ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException); }

    internal static void ThrowModuleLoadException(string errorMessage) { throw new CrtImplementationDetails.ModuleLoadException(errorMessage); }

    /// <summary>
    /// The two overloads differ only in whether the load exception carries an inner exception.
    /// </summary>
    internal static void ThrowModuleLoadException(string errorMessage, System.Exception innerException) { throw new CrtImplementationDetails.ModuleLoadException(errorMessage, innerException); }

    /// <summary>
    /// Adds the handler to the module uninitializer. RegisterUnloadEvents uses it to hook
    /// OnAppDomainUnload.
    /// </summary>
    internal static void RegisterUninitializer(System.EventHandler handler) { CrtImplementationDetails.ModuleUninitializer._ModuleUninitializer.AddHandler(handler); }

    [System.Security.SecuritySafeCritical]
    internal static unsafe int KeepCookieAlive(void* cookie) {
        // Keeps this method from being reduced to nothing; the cookie itself is not read.
        System.GC.KeepAlive(int.MaxValue);
        return 0;
    }

    /// <summary>
    /// Example: with per-process state present and IsAppDomainLoading false, the first operand is
    /// true and the native checks are not evaluated.
    /// </summary>
    [System.Security.SecuritySafeCritical]
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool ShouldRunExitCallback() {
        // Runs the exit callback when per-process state exists and no domain is still loading, or
        // when native state exists, no startup is pending and native startup never completed.
        return HasPerProcess() && !IsAppDomainLoading || HasNative() && !IsStartupPending && __native_startup_state == __enative_startup_state.__uninitialized;
    }

    /// <summary>
    /// Returns IsDefaultDomainEntered exactly as stored.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsRuntimeReady() { return IsDefaultDomainEntered; }

    /// <summary>
    /// Each reset helper from here on restores one state field to its starting value and leaves the
    /// others alone, so every field that needs resetting needs its own call.
    /// </summary>
    internal static void ResetUnloadEventsFlag() { UnloadEventsRegistered = 0; }

    internal static void ResetUnloadGuard() { UnloadGuard = 0; }

    internal static void ResetExitHandled() { ExitHandled = false; }

    internal static void ResetAppExitState() { AppExitState = CrtImplementationDetails.Progress.State.NotStarted; }

    internal static void ResetUnloadProgress() { UnloadProgress = CrtImplementationDetails.Progress.State.NotStarted; }

    internal static void ResetDefaultDomainProgress() { DefaultDomainProgress = CrtImplementationDetails.Progress.State.NotStarted; }

    internal static void ResetInitProgress() { InitProgress = CrtImplementationDetails.Progress.State.NotStarted; }

    [System.Security.SecurityCritical]
    internal static unsafe void ReportDefaultDomainFailure(CrtImplementationDetails.LanguageSupport* e) {
        // The message is stored before InitializeDefaultDomain runs, so a failure inside that call
        // can be reported with it through GetGcHandleTarget.
        SetGcHandleTarget((NativeBlock8*)e, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        InitializeDefaultDomain();
    }

    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    internal static unsafe void RegisterUnloadEvents(CrtImplementationDetails.LanguageSupport* e) {
        // The stage message is set first, so a failure while registering OnAppDomainUnload reports
        // the unload-registration stage.
        SetGcHandleTarget((NativeBlock8*)e, "The C++ module failed to load during registration for the unload events.\n");
        RegisterUninitializer(new System.EventHandler(OnAppDomainUnload));
    }

    /// <summary>
    /// Calls _app_exit_callback directly. HandleLoadFailureCleanup goes through this method, while
    /// OnAppDomainUnload calls the callback itself.
    /// </summary>
    [System.Security.SecurityCritical]
    internal static void InvokeAppExitCallback() { _app_exit_callback(); }

    [System.Security.SecurityCritical]
    internal static unsafe int ExitCallbackHandler(void* cookie) {
        // _exit_callback runs before the loading flag is cleared.
        _exit_callback();
        // With IsAppDomainLoading false, the per-process branch of ShouldRunExitCallback becomes
        // true whenever HasPerProcess holds.
        IsAppDomainLoading = false;
        // The C runtime exit runs once; the flag is cleared and the startup state reset so a later
        // exit path does not call _cexit again.
        if (NeedsCExit) {
            _cexit();
            // Resetting the startup state to uninitialized matches the state that
            // ShouldRunExitCallback checks in its native branch.
            __native_startup_state = __enative_startup_state.__uninitialized;
            NeedsCExit = false;
        }
        // IsStartupPending is cleared whether or not _cexit ran, and the method always returns 0.
        IsStartupPending = false;
        return 0;
    }

    [System.Security.SecurityCritical]
    [System.Runtime.ConstrainedExecution.PrePrepareMethod]
    [System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
    internal static void OnAppDomainUnload(object source, System.EventArgs arguments) {
        // UnloadGuard is swapped to 1 atomically, so only the first unload notification runs the
        // exit callback even if several threads or events fire. Nothing happens unless unload
        // events were registered first.
        if (UnloadEventsRegistered != 0 && System.Threading.Interlocked.Exchange(ref UnloadGuard, 1) == 0) {
            // Decrement happens before the exit callback, but the default domain is torn down only
            // after the callback, and only when this was the last active module (count reaches
            // zero).
            bool lastModule = System.Threading.Interlocked.Decrement(ref ActiveCallCount) == 0;
            _app_exit_callback();
            if (lastModule) {
                UninitializeDefaultDomain();
            }
        }
    }

    [System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    internal static unsafe void HandleLoadFailureCleanup(CrtImplementationDetails.LanguageSupport* e, System.Exception innerException) {
        try {
            // Mirrors OnAppDomainUnload: decrement, run the exit callback, and uninitialize only
            // if the count dropped to zero.
            bool lastModule = System.Threading.Interlocked.Decrement(ref ActiveCallCount) == 0;
            InvokeAppExitCallback();
            if (lastModule) {
                UninitializeDefaultDomain();
            }
        } catch (System.Exception nestedException) {
            // A System.Exception thrown during cleanup is wrapped together with the original
            // error. Anything else reaches the general clause and is wrapped with a null nested
            // exception.
            ThrowHandlerFailure(innerException, nestedException);
        } catch {
            ThrowHandlerFailure(innerException, null);
        }
    }

    /// <summary>
    /// Allocates the message handle inside the block and returns the block, and
    /// ReleaseGcHandleWrapper frees it. SetGcHandleTarget and GetGcHandleTarget on that block are
    /// only valid between these two calls.
    /// </summary>
    [System.Security.SecurityCritical]
    internal static unsafe CrtImplementationDetails.LanguageSupport* CreateGcHandleWrapper(CrtImplementationDetails.LanguageSupport* e) {
        AllocGcHandle((NativeBlock8*)e);
        return e;
    }

    [System.Security.SecurityCritical]
    internal static unsafe void ReleaseGcHandleWrapper(CrtImplementationDetails.LanguageSupport* e) { FreeGcHandle((NativeBlock8*)e); }

    [System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    internal static unsafe void InitializeModuleLoad(CrtImplementationDetails.LanguageSupport* e) {
        // Records whether ActiveCallCount was raised, so a failure before the increment does not
        // decrement it during cleanup.
        bool previouslyIncremented = false;
        // The outer constrained region prepares the catch code ahead of time, so the failure path
        // can still run when resources are short.
        System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
        try {
            // The handle target is replaced with a stage message before each step; a later failure
            // reports the message of the stage it happened in.
            SetGcHandleTarget((NativeBlock8*)e, "The C++ module failed to load.\n");
            // The empty try with the increment in finally makes the increment run inside a
            // constrained region, so a thread abort cannot land between raising the count and
            // setting the flag.
            System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
            try {
            } finally {
                System.Threading.Interlocked.Increment(ref ActiveCallCount);
                previouslyIncremented = true;
            }
            // InitializeLanguageSupport runs only after the count is raised, so any failure from
            // this call goes through cleanup.
            InitializeLanguageSupport(e);
        } catch (System.Exception ex) {
            // Cleanup undoes the increment and may uninitialize the default domain; an exception
            // thrown there is wrapped together with the original one.
            if (previouslyIncremented) {
                HandleLoadFailureCleanup(e, ex);
            }
            // Both catch paths rethrow as a ModuleLoadException carrying the stage message, so the
            // caller always sees a load failure rather than the raw exception.
            throw new CrtImplementationDetails.ModuleLoadException(GetGcHandleTarget((NativeBlock8*)e), ex);
        } catch {
            if (previouslyIncremented) {
                HandleLoadFailureCleanup(e, null);
            }
            // Exceptions that are not System.Exception reach this clause, and the resulting load
            // exception has no inner exception.
            throw new CrtImplementationDetails.ModuleLoadException(GetGcHandleTarget((NativeBlock8*)e), null);
        }
    }

    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecuritySafeCritical]
    internal static unsafe NativeBlock8* AllocGcHandle(NativeBlock8* e) {
        // The handle starts with a null target; SetGcHandleTarget later stores the stage message
        // in it without allocating again.
        System.IntPtr handle = System.Runtime.InteropServices.GCHandle.ToIntPtr(System.Runtime.InteropServices.GCHandle.Alloc(null));
        *(void**)e = handle.ToPointer();
        return e;
    }

    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    internal static unsafe void FreeGcHandle(NativeBlock8* e) {
        // Frees the handle and nulls the stored pointer, so the block must not be read with
        // GetGcHandleTarget afterwards.
        System.IntPtr pointer = new System.IntPtr(*(void**)e);
        // FromIntPtr rebuilds the handle from the stored pointer, and Free releases it. After that
        // the old pointer value no longer refers to a valid handle.
        System.Runtime.InteropServices.GCHandle h = System.Runtime.InteropServices.GCHandle.FromIntPtr(pointer);
        h.Free();
        *(void**)e = null;
    }

    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    internal static unsafe NativeBlock8* SetGcHandleTarget(NativeBlock8* e, string t) {
        // The stored pointer must come from AllocGcHandle, because GCHandle.FromIntPtr throws on a
        // zero pointer.
        System.IntPtr pointer = new System.IntPtr(*(void**)e);
        System.Runtime.InteropServices.GCHandle h = System.Runtime.InteropServices.GCHandle.FromIntPtr(pointer);
        // Assigning Target replaces the previous message in place, so no new handle is allocated.
        h.Target = t;
        return e;
    }

    [System.Security.SecuritySafeCritical]
    internal static unsafe string GetGcHandleTarget(NativeBlock8* e) {
        System.IntPtr pointer = new System.IntPtr(*(void**)e);
        System.Runtime.InteropServices.GCHandle handle = System.Runtime.InteropServices.GCHandle.FromIntPtr(pointer);
        // The target is cast to string, so only messages set through SetGcHandleTarget are valid
        // here; an unset handle returns null.
        return (string)handle.Target;
    }

    /// <summary>
    /// Returns a GCHandle rebuilt from ValueHandle, boxed as ValueType. The handle itself is not
    /// freed here.
    /// </summary>
    [System.Security.SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe System.ValueType GetHandleValueType() {
        // Returns the boxed GCHandle only when ValueHandle is set, otherwise null.
        if (ValueHandle != null) {
            System.IntPtr pointer = new System.IntPtr(ValueHandle);
            return System.Runtime.InteropServices.GCHandle.FromIntPtr(pointer);
        }
        return null;
    }

    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    internal static unsafe void SetHandleValue(object value) {
        // Clears the old pointer before assigning, so the previous handle is not referenced again
        // here.
        ValueHandle = null;
        AssignHandleValue(value);
    }

    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecuritySafeCritical]
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool HasHandleValue() {
        // A non-null lock object means the handle value is currently set.
        return GetLockObject() != null;
    }

    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    internal static unsafe void IncrementLockDepth() {
        // The first caller creates the lock object and restarts the depth at zero before counting
        // itself, so depth equals the number of holders.
        if (!HasHandleValue()) {
            // Clears the old handle pointer before AssignHandleValue stores the new lock object.
            ValueHandle = null;
            AssignHandleValue(new object());
            LockDepth = 0;
        }
        LockDepth += 1;
    }

    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    internal static void DecrementLockDepth() {
        // Dropping to zero destroys the lock object; every increment needs exactly one matching
        // decrement or the object leaks or is freed early.
        LockDepth += -1;
        if (LockDepth == 0) {
            DestroyHandleValue();
        }
    }

    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    internal static void EnterLock() { System.Threading.Monitor.Enter(GetLockObject()); }

    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    internal static void ExitLock() { System.Threading.Monitor.Exit(GetLockObject()); }

    [System.Security.SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool TryEnterLock() {
        bool result = false;
        // Enters the monitor only if the lock object exists, so callers must check the return
        // value before calling TryExitLock.
        if (HasHandleValue()) {
            System.Threading.Monitor.Enter(GetLockObject());
            result = true;
        }
        return result;
    }

    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool TryExitLock() {
        bool result = false;
        // Exits the monitor only when the lock object exists. Otherwise it returns false and
        // leaves the monitor untouched.
        if (HasHandleValue()) {
            System.Threading.Monitor.Exit(GetLockObject());
            result = true;
        }
        return result;
    }

    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool AcquireInitLock() {
        // Raises the depth, creating the lock object if needed, and reports whether it now exists.
        IncrementLockDepth();
        return HasHandleValue();
    }

    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    internal static void ReleaseLockDepth() {
        // Same steps as DecrementLockDepth. Example: a depth of 2 drops to 1 and keeps the object,
        // while a depth of 1 drops to 0 and destroys it.
        LockDepth += -1;
        if (LockDepth == 0) {
            DestroyHandleValue();
        }
    }

    [System.Security.SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe int _initatexit_m() {
        // exeHeaderThere is always true, so the check only tests whether AcquireInitLock reports a
        // lock object.
        bool exeHeaderThere = true;
        int ret = 0;
        // The exit list is 256 bytes holding 32 function pointers of 8 bytes each. The begin
        // pointer is stored encoded, and the end starts equal to the begin, so the list is empty.
        if (AcquireInitLock() == exeHeaderThere) {
            // AllocHGlobal throws OutOfMemoryException instead of returning null, so the encoded
            // begin pointer always refers to an allocated block.
            System.IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(256);
            ExitListBegin = (delegate*<void>*)EncodePointer(ptr.ToPointer());
            ExitListEnd = ExitListBegin;
            ExitListSize = 32;
            // Returns 1 only on this path. A 0 tells the caller that the exit list was not set up.
            ret = 1;
        }
        return ret;
    }

    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    internal static unsafe int _initatexit_app_domain() {
        bool exeHeaderThere = true;
        // Same 256-byte, 32-entry layout as the process list, but stored in the per-appdomain
        // fields. Unlike _initatexit_m, this always returns 1 even when the lock object could not
        // be obtained.
        if (AcquireInitLock() == exeHeaderThere) {
            System.IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(256);
            __onexitbegin_app_domain = (delegate*<void>*)EncodePointer(ptr.ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32;
        }
        return 1;
    }

    /// <summary>
    /// The module that contains ThisModule is the one whose metadata ResolveMethodPointer resolves
    /// tokens against.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    internal static System.ModuleHandle GetThisModuleHandle() { return typeof(CrtImplementationDetails.ThisModule).Module.ModuleHandle; }

    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    internal static unsafe delegate*<void*> ResolveMethodPointer(delegate*<void*> methodToken) {
        System.IntPtr ptr;
        System.RuntimeMethodHandle result;
        // The incoming pointer value is narrowed to an int through nint, so only its low 32 bits
        // are used as the token.
        System.ModuleHandle mod = GetThisModuleHandle();
        // The function pointer value is treated as a metadata method token of this module,
        // resolved to a handle and then to a callable entry address.
        result = mod.ResolveMethodHandle((int)(nint)methodToken);
        // GetFunctionPointer gives the entry address of the resolved method. The result is then
        // typed as a parameterless function that returns void*.
        ptr = result.GetFunctionPointer();
        return (delegate*<void*>)ptr.ToPointer();
    }
}
