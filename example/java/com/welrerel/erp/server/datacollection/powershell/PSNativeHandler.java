package com.welrerel.erp.server.datacollection.powershell;

import java.util.ArrayList;
import java.util.Properties;

import com.welrerel.erp.server.datacollection.NativeException;
import com.welrerel.erp.server.datacollection.NativeListener;

/**
 * The PowerShell native methods of libPowershellData.so. Each is bound by JNI
 * naming to the Java_..._powershell_PSNativeHandler_* entry point of the same name; the
 * parameters are in that entry point's order. Listeners get each row (a Hashtable of column to
 * text) as it is made; failures go to the NativeException, and the call returns normally.
 */
public class PSNativeHandler {
    static {
        System.loadLibrary("PowershellData");
    }

    public native Object executeSearchMailboxLogs(String serverName, String connectionUri,
            Properties domainCredentials, String[] oldIdentities, String[] colList,
            ArrayList mailboxUpnList, NativeException nativeException, NativeListener callbacklist,
            ArrayList mbxNames, ArrayList startDates, ArrayList endDates, String command);

    public native void getPublicFolderSize(String connectserverName, String connectionUri,
            String serverParam, String command, Properties domainCredentials,
            NativeListener nativeListener, NativeException nativeException, String emsSnapIn,
            boolean createSession);

    public native void getPublicFolderReplicas(String connectserverName, String connectionUri,
            String serverParam, Properties domainCredentials, NativeListener psListener,
            NativeException nativeException, ArrayList templateValues,
            NativeListener sourceListener, String command, boolean createSession);

    public native void executeCommand(String connectserverName, String connectionUri,
            String command, String[] jcolumns, Properties domainCredentials,
            NativeListener nativeListener, NativeException nativeException, String emsSnapIn);

    public native void executeArchiveCommand(String connectserverName, String connectionUri,
            String[] mbxDNArray, String[] columns, String[] pipelineColumns,
            Properties domainCredentials, NativeListener nativeListener,
            NativeException nativeException, String emsSnapIn, boolean createSession);

    public native void getRoomDetails(String[] jmbxarray, String connectserverName,
            String connectionUri, String serverParam, String serverVersion,
            Properties domainCredentials, NativeListener nativeListener,
            NativeException nativeException, String[] jcolumns, String emsSnapIn);

    public native void executeStatisticsCommand(String connectserverName, String connectionUri,
            String[] jmbxarray, String[] jcolumns, Properties domainCredentials,
            NativeListener nativeListener, NativeException nativeException, String emsSnapIn,
            boolean createSession);

    public native void executeCreationCommand(String connectserverName, String connectionUri,
            String[] jmbxarray, String[] jcolumns, Properties domainCredentials,
            NativeListener nativeListener, NativeException nativeException, String emsSnapIn,
            boolean createSession);

    public native Object executeSearchAdminAuditLogs(String serverName, String connectionUri,
            Properties domainCredentials, String jcommand, String[] oldIdentities, String[] colList,
            String[] jselObjColList, NativeException nativeException, NativeListener callbacklist);

    public native ArrayList getAdminAuditLogPolicy(String serverName, String connectionUri,
            Properties domainCredentials, String jcommand, String[] colList,
            NativeException nativeException);

    public native Object executeMonitorCommandNative(String serverName, String connectionUri,
            Properties domainCredentials, String jcommand, String[] colList, ArrayList monitorList,
            NativeException nativeException, NativeListener callbacklistener);

    public native String configureUnconfigureAdminAuditLogPolicy(String serverName,
            String connectionUri, Properties domainCredentials, String jcommand,
            NativeException nativeException);

    public native void executeO365Commands(String command, String[] jcolumns,
            Properties domainCredentials, NativeListener nativeListener,
            NativeException nativeException);

    public native ArrayList executeO365Command(String command, String[] jcolumns,
            Properties domainCredentials, NativeException nativeException);

    public native void executeO365StatisticsCommand(String[] jmbxarray, String jcommand,
            String[] jcolumns, Properties domainCredentials, NativeListener nativeListener,
            NativeException nativeException);

    public native void executeO365SyncCommand(String[] jmbxarray, String[] jcolumns,
            Properties domainCredentials, NativeListener nativeListener,
            NativeException nativeException);

    public native void rmvO365RunSpaceCache(Properties domainCredentials,
            NativeException nativeException);

    public native void executePFAdminPermissionCommand(String connectserverName,
            String connectionUri, String serverName, String serverVersion, String[] jcolumns,
            Properties domainCredentials, NativeListener nativeListener,
            NativeException nativeException, String emsSnapIn);

    public native void executePFClientPermissionCommand(String connectserverName,
            String connectionUri, String serverName, String serverVersion, String[] jcolumns,
            Properties domainCredentials, NativeListener nativeListener,
            NativeException nativeException, String emsSnapIn);

    public native void setCalendarpermission(String connectserverName, String connectionUri,
            Properties domainCredentials, NativeException nativeException, String domain,
            String user, String[] jmbxarray);

    public native void setMbxPermission(String connectserverName, String connectionUri,
            Properties domainCredentials, NativeException nativeException, String domain,
            String user, String[] jserverArray, String[] jmbxArray);

    public native void assignRolePermission(String connectserverName, String connectionUri,
            Properties domainCredentials, NativeException nativeException, String domain,
            String user);

    public native int getInboxRules(String[] jmbxarray, String connectserverName,
            String connectionUri, String[] jcolumns, Properties domainCredentials,
            NativeListener nativeListener, NativeException nativeException, String emsSnapIn);

    public native void executeArrayCommand(String connectserverName, String connectionUri,
            String jcommand, String[] jcolumns, Properties domainCredentials,
            NativeListener nativeListener, NativeException nativeException,
            ArrayList templateValues, NativeListener sourceListener, String emsSnapIn);

    public native void getMailboxPermission(String connectserverName, String connectionUri,
            String[] jmailboxEmailArray, Long[] jmailboxIdArray, Properties domainCredentials,
            NativeListener nativeListener, NativeException nativeException, String[] jcolumns,
            String emsSnapIn, boolean createSession);

    public native void createTestUserMbx(String connectserverName, String connectionUri,
            Properties domainCredentials, String testUserName, String uPN, String password,
            String orgUnit, NativeException nativeException);

    public native void testPowershellConnectionPS(String connectserverName, String connectionUri,
            Properties domainCredentials, NativeException nativeException);

    public native ArrayList getVolumeSizeNative(Properties domainCredentials, String jserverName,
            String[] jdrivesName, String[] jcolumnList, String jrunspaceName);

    public native Object getCultureNative(Properties domainCredentials, String jserverName,
            String jrunspaceName);

    public native void getNativeCPUDetails(Properties domainCredentials, String serverName,
            ArrayList monitorList, NativeException nativeException, NativeListener callbacklistener,
            String script, String jrunspaceName);

    public native void getNativeMemoryDetails(Properties domainCredentials, String serverName,
            ArrayList monitorList, NativeException nativeException, NativeListener callbacklistener,
            String jrunspaceName);

    public native void executeSyncCommand(String connectserverName, String connectionUri,
            String command, String[] jcolumns, Properties domainCredentials,
            NativeListener nativeListener, NativeException nativeException, String emsSnapIn,
            String[] deviceIdarray);

    public native void executeMailboxFolderPermissionCommand(String connectserverName,
            String connectionUri, String serverName, String serverVersion, String[] jcolumns,
            String[] jmailboxDNArrayList, String[] jfolderArray, Properties domainCredentials,
            NativeListener nativeListener, NativeException nativeException, String emsSnapIn);
}
