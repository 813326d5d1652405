/*
 * libPowershellData.so: the JNI library that the Java server loads with
 * System.loadLibrary("PowershellData").
 *
 * It exports every Java_* entry point of class Module1 in PowershellData.dll. Each export forwards
 * to the managed method of the same name, marked [UnmanagedCallersOnly], with the same arguments.
 *
 * The .NET runtime is started once per process through hostfxr: nethost's get_hostfxr_path,
 * hostfxr_initialize_for_dotnet_command_line on PowershellData.dll (found in the directory of this
 * library, with its runtimeconfig and deps beside it), then hostfxr_get_runtime_delegate
 * (hdt_get_function_pointer). The assembly and PowerShell thus load once, in the default load
 * context. Each method's function pointer is looked up on its first call and cached.
 *
 * On failure a message goes to stderr and the export returns 0 / NULL.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <limits.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <jni.h>
#include <nethost.h>
#include <hostfxr.h>
#include <coreclr_delegates.h>

#define TAG "libPowershellData: "
#define MANAGED_TYPE "Module1, PowershellData"

static hostfxr_handle host_ctx;              /* kept open for the life of the process */
static get_function_pointer_fn get_fn_ptr;   /* NULL when the runtime could not start */
static pthread_once_t init_once = PTHREAD_ONCE_INIT;
static pthread_mutex_t lookup_lock = PTHREAD_MUTEX_INITIALIZER;

/* Starts the runtime on PowershellData.dll; runs once per process (pthread_once). */
static void init_runtime(void)
{
    Dl_info info;
    char so[PATH_MAX], dll[PATH_MAX + 32], fxr[PATH_MAX];
    size_t fxr_size = sizeof fxr;

    if (!dladdr((void *)&init_runtime, &info) || !info.dli_fname || !realpath(info.dli_fname, so)) {
        fprintf(stderr, TAG "cannot find the directory of libPowershellData.so\n");
        return;
    }
    *strrchr(so, '/') = '\0';
    snprintf(dll, sizeof dll, "%s/PowershellData.dll", so);
    if (access(dll, R_OK) != 0) {
        fprintf(stderr, TAG "%s not found (it must sit beside libPowershellData.so)\n", dll);
        return;
    }

    struct get_hostfxr_parameters params = { sizeof params, dll, NULL };
    int rc = get_hostfxr_path(fxr, &fxr_size, &params);
    if (rc != 0) {
        fprintf(stderr, TAG "get_hostfxr_path failed (0x%x): is the .NET runtime installed?\n", rc);
        return;
    }
    void *lib = dlopen(fxr, RTLD_NOW | RTLD_LOCAL);
    if (!lib) {
        fprintf(stderr, TAG "cannot load %s: %s\n", fxr, dlerror());
        return;
    }
    hostfxr_initialize_for_dotnet_command_line_fn init =
        (hostfxr_initialize_for_dotnet_command_line_fn)dlsym(lib, "hostfxr_initialize_for_dotnet_command_line");
    hostfxr_get_runtime_delegate_fn get_delegate =
        (hostfxr_get_runtime_delegate_fn)dlsym(lib, "hostfxr_get_runtime_delegate");
    hostfxr_close_fn close_ctx = (hostfxr_close_fn)dlsym(lib, "hostfxr_close");
    if (!init || !get_delegate || !close_ctx) {
        fprintf(stderr, TAG "%s lacks the hosting exports\n", fxr);
        return;
    }

    const char_t *argv[] = { dll };
    rc = init(1, argv, NULL, &host_ctx);
    if (rc < 0 || !host_ctx) {
        fprintf(stderr, TAG "hostfxr_initialize_for_dotnet_command_line(%s) failed (0x%x)\n", dll, rc);
        if (host_ctx) close_ctx(host_ctx);
        host_ctx = NULL;
        return;
    }
    void *fn = NULL;
    rc = get_delegate(host_ctx, hdt_get_function_pointer, &fn);
    if (rc < 0 || !fn) {
        fprintf(stderr, TAG "hostfxr_get_runtime_delegate failed (0x%x)\n", rc);
        close_ctx(host_ctx);
        host_ctx = NULL;
        return;
    }
    get_fn_ptr = (get_function_pointer_fn)fn;
}

/* Returns the managed method `name` of Module1, looked up once and kept in *slot; NULL on failure. */
static void *resolve(void **slot, const char *name)
{
    void *fp = __atomic_load_n(slot, __ATOMIC_ACQUIRE);
    if (fp)
        return fp;
    pthread_once(&init_once, init_runtime);
    if (!get_fn_ptr) {
        fprintf(stderr, TAG "%s not called: the .NET runtime did not start\n", name);
        return NULL;
    }
    pthread_mutex_lock(&lookup_lock);
    fp = __atomic_load_n(slot, __ATOMIC_ACQUIRE);
    if (!fp) {
        int rc = get_fn_ptr(MANAGED_TYPE, name, UNMANAGEDCALLERSONLY_METHOD, NULL, NULL, &fp);
        if (rc < 0 || !fp) {
            fprintf(stderr, TAG "%s not found in " MANAGED_TYPE " (0x%x)\n", name, rc);
            fp = NULL;
        } else {
            __atomic_store_n(slot, fp, __ATOMIC_RELEASE);
        }
    }
    pthread_mutex_unlock(&lookup_lock);
    return fp;
}

/* FWD defines export `Java_com_welrerel_erp_server_datacollection_<n>` with parameters P; it calls
 * the managed method of the same name with arguments A, and returns 0 when that can't be found. */
#define JNAME(n) Java_com_welrerel_erp_server_datacollection_##n
#define FWD(ret, n, P, A) JNIEXPORT ret JNICALL JNAME(n) P { static void *slot_; \
    ret (*fn_) P = (ret (*) P)resolve(&slot_, "Java_com_welrerel_erp_server_datacollection_" #n); \
    return fn_ ? fn_ A : (ret)0; }
#define FWDV(n, P, A) JNIEXPORT void JNICALL JNAME(n) P { static void *slot_; \
    void (*fn_) P = (void (*) P)resolve(&slot_, "Java_com_welrerel_erp_server_datacollection_" #n); \
    if (fn_) fn_ A; }
#define EWS(ret, m, P, A) FWD(ret, Ews_EwsNativeHandler_##m, P, A)
#define PS(ret, m, P, A) FWD(ret, powershell_PSNativeHandler_##m, P, A)
#define PSV(m, P, A) FWDV(powershell_PSNativeHandler_##m, P, A)

/* Parameters follow the C# entry points, in order; their names are in the Java handler classes. */

/* com.welrerel.erp.server.datacollection.Ews.EwsNativeHandler */
EWS(jobject, getRoomUsage, (JNIEnv *env, jobject obj, jobjectArray a, jstring b, jstring c, jobject d, jobject e, jobject f, jstring g, jstring h, jobjectArray i),
    (env, obj, a, b, c, d, e, f, g, h, i))
EWS(jobject, getMailboxFolder, (JNIEnv *env, jobject obj, jstring a, jstring b, jobject c, jobject d, jobjectArray e, jobject f),
    (env, obj, a, b, c, d, e, f))
EWS(jobject, searchMailbox, (JNIEnv *env, jobject obj, jstring a, jstring b, jobject c, jobject d, jobjectArray e, jobjectArray f, jstring g, jstring h, jstring i, jstring j, jint k, jobjectArray l, jstring m, jstring n, jstring o, jboolean p),
    (env, obj, a, b, c, d, e, f, g, h, i, j, k, l, m, n, o, p))
EWS(jobject, searchPublicFolder, (JNIEnv *env, jobject obj, jstring a, jstring b, jobject c, jobject d, jobjectArray e, jobjectArray f, jstring g, jstring h, jstring i, jstring j, jint k, jstring l, jstring m, jstring n, jboolean o),
    (env, obj, a, b, c, d, e, f, g, h, i, j, k, l, m, n, o))
EWS(jobject, getUnreadMails, (JNIEnv *env, jobject obj, jstring a, jstring b, jobject c, jobject d, jobjectArray e, jobject f),
    (env, obj, a, b, c, d, e, f))
EWS(jobject, getAgeOfMessage, (JNIEnv *env, jobject obj, jstring a, jstring b, jobject c, jobject d, jobjectArray e, jobjectArray f, jobjectArray g, jstring h, jstring i, jstring j, jboolean k, jstring l, jobjectArray m),
    (env, obj, a, b, c, d, e, f, g, h, i, j, k, l, m))
EWS(jobject, getMailRespTime, (JNIEnv *env, jobject obj, jstring a, jstring b, jobject c, jobject d, jobjectArray e, jobjectArray f, jstring g, jstring h, jstring i, jboolean j),
    (env, obj, a, b, c, d, e, f, g, h, i, j))

/* com.welrerel.erp.server.datacollection.powershell.PSNativeHandler */
PS(jobject, executeSearchMailboxLogs, (JNIEnv *env, jobject obj, jstring a, jstring b, jobject c, jobjectArray d, jobjectArray e, jobject f, jobject g, jobject h, jobject i, jobject j, jobject k, jstring l),
    (env, obj, a, b, c, d, e, f, g, h, i, j, k, l))
PSV(getPublicFolderSize, (JNIEnv *env, jobject obj, jstring a, jstring b, jstring c, jstring d, jobject e, jobject f, jobject g, jstring h, jboolean i),
    (env, obj, a, b, c, d, e, f, g, h, i))
PSV(getPublicFolderReplicas, (JNIEnv *env, jobject obj, jstring a, jstring b, jstring c, jobject d, jobject e, jobject f, jobject g, jobject h, jstring i, jboolean j),
    (env, obj, a, b, c, d, e, f, g, h, i, j))
PSV(executeCommand, (JNIEnv *env, jobject obj, jstring a, jstring b, jstring c, jobjectArray d, jobject e, jobject f, jobject g, jstring h),
    (env, obj, a, b, c, d, e, f, g, h))
PSV(executeArchiveCommand, (JNIEnv *env, jobject obj, jstring a, jstring b, jobjectArray c, jobjectArray d, jobjectArray e, jobject f, jobject g, jobject h, jstring i, jboolean j),
    (env, obj, a, b, c, d, e, f, g, h, i, j))
PSV(getRoomDetails, (JNIEnv *env, jobject obj, jobjectArray a, jstring b, jstring c, jstring d, jstring e, jobject f, jobject g, jobject h, jobjectArray i, jstring j),
    (env, obj, a, b, c, d, e, f, g, h, i, j))
PSV(executeStatisticsCommand, (JNIEnv *env, jobject obj, jstring a, jstring b, jobjectArray c, jobjectArray d, jobject e, jobject f, jobject g, jstring h, jboolean i),
    (env, obj, a, b, c, d, e, f, g, h, i))
PSV(executeCreationCommand, (JNIEnv *env, jobject obj, jstring a, jstring b, jobjectArray c, jobjectArray d, jobject e, jobject f, jobject g, jstring h, jboolean i),
    (env, obj, a, b, c, d, e, f, g, h, i))
PS(jobject, executeSearchAdminAuditLogs, (JNIEnv *env, jobject obj, jstring a, jstring b, jobject c, jstring d, jobjectArray e, jobjectArray f, jobjectArray g, jobject h, jobject i),
    (env, obj, a, b, c, d, e, f, g, h, i))
PS(jobject, getAdminAuditLogPolicy, (JNIEnv *env, jobject obj, jstring a, jstring b, jobject c, jstring d, jobjectArray e, jobject f),
    (env, obj, a, b, c, d, e, f))
PS(jobject, executeMonitorCommandNative, (JNIEnv *env, jobject obj, jstring a, jstring b, jobject c, jstring d, jobjectArray e, jobject f, jobject g, jobject h),
    (env, obj, a, b, c, d, e, f, g, h))
PS(jstring, configureUnconfigureAdminAuditLogPolicy, (JNIEnv *env, jobject obj, jstring a, jstring b, jobject c, jstring d, jobject e),
    (env, obj, a, b, c, d, e))
PSV(executeO365Commands, (JNIEnv *env, jobject obj, jstring a, jobjectArray b, jobject c, jobject d, jobject e),
    (env, obj, a, b, c, d, e))
PS(jobject, executeO365Command, (JNIEnv *env, jobject obj, jstring a, jobjectArray b, jobject c, jobject d),
    (env, obj, a, b, c, d))
PSV(executeO365StatisticsCommand, (JNIEnv *env, jobject obj, jobjectArray a, jstring b, jobjectArray c, jobject d, jobject e, jobject f),
    (env, obj, a, b, c, d, e, f))
PSV(executeO365SyncCommand, (JNIEnv *env, jobject obj, jobjectArray a, jobjectArray b, jobject c, jobject d, jobject e),
    (env, obj, a, b, c, d, e))
PSV(rmvO365RunSpaceCache, (JNIEnv *env, jobject obj, jobject a, jobject b),
    (env, obj, a, b))
PSV(executePFAdminPermissionCommand, (JNIEnv *env, jobject obj, jstring a, jstring b, jstring c, jstring d, jobjectArray e, jobject f, jobject g, jobject h, jstring i),
    (env, obj, a, b, c, d, e, f, g, h, i))
PSV(executePFClientPermissionCommand, (JNIEnv *env, jobject obj, jstring a, jstring b, jstring c, jstring d, jobjectArray e, jobject f, jobject g, jobject h, jstring i),
    (env, obj, a, b, c, d, e, f, g, h, i))
PSV(setCalendarpermission, (JNIEnv *env, jobject obj, jstring a, jstring b, jobject c, jobject d, jstring e, jstring f, jobjectArray g),
    (env, obj, a, b, c, d, e, f, g))
PSV(setMbxPermission, (JNIEnv *env, jobject obj, jstring a, jstring b, jobject c, jobject d, jstring e, jstring f, jobjectArray g, jobjectArray h),
    (env, obj, a, b, c, d, e, f, g, h))
PSV(assignRolePermission, (JNIEnv *env, jobject obj, jstring a, jstring b, jobject c, jobject d, jstring e, jstring f),
    (env, obj, a, b, c, d, e, f))
PS(jint, getInboxRules, (JNIEnv *env, jobject obj, jobjectArray a, jstring b, jstring c, jobjectArray d, jobject e, jobject f, jobject g, jstring h),
    (env, obj, a, b, c, d, e, f, g, h))
PSV(executeArrayCommand, (JNIEnv *env, jobject obj, jstring a, jstring b, jstring c, jobjectArray d, jobject e, jobject f, jobject g, jobject h, jobject i, jstring j),
    (env, obj, a, b, c, d, e, f, g, h, i, j))
PSV(getMailboxPermission, (JNIEnv *env, jobject obj, jstring a, jstring b, jobjectArray c, jobjectArray d, jobject e, jobject f, jobject g, jobjectArray h, jstring i, jboolean j),
    (env, obj, a, b, c, d, e, f, g, h, i, j))
PSV(createTestUserMbx, (JNIEnv *env, jobject obj, jstring a, jstring b, jobject c, jstring d, jstring e, jstring f, jstring g, jobject h),
    (env, obj, a, b, c, d, e, f, g, h))
PSV(testPowershellConnectionPS, (JNIEnv *env, jobject obj, jstring a, jstring b, jobject c, jobject d),
    (env, obj, a, b, c, d))
PS(jobject, getVolumeSizeNative, (JNIEnv *env, jobject obj, jobject a, jstring b, jobjectArray c, jobjectArray d, jstring e),
    (env, obj, a, b, c, d, e))
PS(jobject, getCultureNative, (JNIEnv *env, jobject obj, jobject a, jstring b, jstring c),
    (env, obj, a, b, c))
PSV(getNativeCPUDetails, (JNIEnv *env, jobject obj, jobject a, jstring b, jobject c, jobject d, jobject e, jstring f, jstring g),
    (env, obj, a, b, c, d, e, f, g))
PSV(getNativeMemoryDetails, (JNIEnv *env, jobject obj, jobject a, jstring b, jobject c, jobject d, jobject e, jstring f),
    (env, obj, a, b, c, d, e, f))
PSV(executeSyncCommand, (JNIEnv *env, jobject obj, jstring a, jstring b, jstring c, jobjectArray d, jobject e, jobject f, jobject g, jstring h, jobjectArray i),
    (env, obj, a, b, c, d, e, f, g, h, i))
PSV(executeMailboxFolderPermissionCommand, (JNIEnv *env, jobject obj, jstring a, jstring b, jstring c, jstring d, jobjectArray e, jobjectArray f, jobjectArray g, jobject h, jobject i, jobject j, jstring k),
    (env, obj, a, b, c, d, e, f, g, h, i, j, k))
