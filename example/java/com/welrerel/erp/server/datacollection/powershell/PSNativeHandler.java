package com.welrerel.erp.server.datacollection.powershell;

import java.util.ArrayList;
import java.util.Properties;

import com.welrerel.erp.server.datacollection.NativeException;
import com.welrerel.erp.server.datacollection.NativeListener;

/**
 * The PowerShell jobs (P1 to P29) of libPowershellData.so. Each native method is bound by JNI
 * naming to the Java_..._powershell_PSNativeHandler_* entry point of the same name; the
 * parameters are in that entry point's order. Listeners get each row (a Hashtable of column to
 * text) as it is made; failures go to the NativeException, and the call returns normally.
 */
public class PSNativeHandler {
    static {
        System.loadLibrary("PowershellData");
    }

    // P6
    public native Object executeSearchMailboxLogs(String serverName, String connectionUri,
            Properties domainCredentials, String[] oldIdentities, String[] colList,
            ArrayList mailboxUpnList, NativeException nativeException, NativeListener callbacklist,
            ArrayList mbxNames, ArrayList startDates, ArrayList endDates, String command);

    // P9
    public native void getPublicFolderSize(String connectserverName, String connectionUri,
            String serverParam, String command, Properties domainCredentials,
            NativeListener nativeListener, NativeException nativeException, String emsSnapIn,
            boolean createSession);

    // P10
    public native void getPublicFolderReplicas(String connectserverName, String connectionUri,
            String serverParam, Properties domainCredentials, NativeListener psListener,
            NativeException nativeException, ArrayList templateValues,
            NativeListener sourceListener, String command, boolean createSession);

    // P1
    public native void executeCommand(String connectserverName, String connectionUri,
            String command, String[] jcolumns, Properties domainCredentials,
            NativeListener nativeListener, NativeException nativeException, String emsSnapIn);

    // P12
    public native void executeArchiveCommand(String connectserverName, String connectionUri,
            String[] mbxDNArray, String[] columns, String[] pipelineColumns,
            Properties domainCredentials, NativeListener nativeListener,
            NativeException nativeException, String emsSnapIn, boolean createSession);

    // P13
    public native void getRoomDetails(String[] jmbxarray, String connectserverName,
            String connectionUri, String serverParam, String serverVersion,
            Properties domainCredentials, NativeListener nativeListener,
            NativeException nativeException, String[] jcolumns, String emsSnapIn);

    // P14
    public native void executeStatisticsCommand(String connectserverName, String connectionUri,
            String[] jmbxarray, String[] jcolumns, Properties domainCredentials,
            NativeListener nativeListener, NativeException nativeException, String emsSnapIn,
            boolean createSession);

    // P15
    public native void executeCreationCommand(String connectserverName, String connectionUri,
            String[] jmbxarray, String[] jcolumns, Properties domainCredentials,
            NativeListener nativeListener, NativeException nativeException, String emsSnapIn,
            boolean createSession);

    // P7
    public native Object executeSearchAdminAuditLogs(String serverName, String connectionUri,
            Properties domainCredentials, String jcommand, String[] oldIdentities, String[] colList,
            String[] jselObjColList, NativeException nativeException, NativeListener callbacklist);

    // P3
    public native ArrayList getAdminAuditLogPolicy(String serverName, String connectionUri,
            Properties domainCredentials, String jcommand, String[] colList,
            NativeException nativeException);

    // P8
    public native Object executeMonitorCommandNative(String serverName, String connectionUri,
            Properties domainCredentials, String jcommand, String[] colList, ArrayList monitorList,
            NativeException nativeException, NativeListener callbacklistener);

    // P4
    public native String configureUnconfigureAdminAuditLogPolicy(String serverName,
            String connectionUri, Properties domainCredentials, String jcommand,
            NativeException nativeException);

    // P25
    public native void executeO365Commands(String command, String[] jcolumns,
            Properties domainCredentials, NativeListener nativeListener,
            NativeException nativeException);

    // P25
    public native ArrayList executeO365Command(String command, String[] jcolumns,
            Properties domainCredentials, NativeException nativeException);

    // P25
    public native void executeO365StatisticsCommand(String[] jmbxarray, String jcommand,
            String[] jcolumns, Properties domainCredentials, NativeListener nativeListener,
            NativeException nativeException);

    // P25
    public native void executeO365SyncCommand(String[] jmbxarray, String[] jcolumns,
            Properties domainCredentials, NativeListener nativeListener,
            NativeException nativeException);

    // P25
    public native void rmvO365RunSpaceCache(Properties domainCredentials,
            NativeException nativeException);

    // P16
    public native void executePFAdminPermissionCommand(String connectserverName,
            String connectionUri, String serverName, String serverVersion, String[] jcolumns,
            Properties domainCredentials, NativeListener nativeListener,
            NativeException nativeException, String emsSnapIn);

    // P17
    public native void executePFClientPermissionCommand(String connectserverName,
            String connectionUri, String serverName, String serverVersion, String[] jcolumns,
            Properties domainCredentials, NativeListener nativeListener,
            NativeException nativeException, String emsSnapIn);

    // P18
    public native void setCalendarpermission(String connectserverName, String connectionUri,
            Properties domainCredentials, NativeException nativeException, String domain,
            String user, String[] jmbxarray);

    // P19
    public native void setMbxPermission(String connectserverName, String connectionUri,
            Properties domainCredentials, NativeException nativeException, String domain,
            String user, String[] jserverArray, String[] jmbxArray);

    // P20
    public native void assignRolePermission(String connectserverName, String connectionUri,
            Properties domainCredentials, NativeException nativeException, String domain,
            String user);

    // P21
    public native int getInboxRules(String[] jmbxarray, String connectserverName,
            String connectionUri, String[] jcolumns, Properties domainCredentials,
            NativeListener nativeListener, NativeException nativeException, String emsSnapIn);

    // P11
    public native void executeArrayCommand(String connectserverName, String connectionUri,
            String jcommand, String[] jcolumns, Properties domainCredentials,
            NativeListener nativeListener, NativeException nativeException,
            ArrayList templateValues, NativeListener sourceListener, String emsSnapIn);

    // P22
    public native void getMailboxPermission(String connectserverName, String connectionUri,
            String[] jmailboxEmailArray, Long[] jmailboxIdArray, Properties domainCredentials,
            NativeListener nativeListener, NativeException nativeException, String[] jcolumns,
            String emsSnapIn, boolean createSession);

    // P23
    public native void createTestUserMbx(String connectserverName, String connectionUri,
            Properties domainCredentials, String testUserName, String uPN, String password,
            String orgUnit, NativeException nativeException);

    // P5
    public native void testPowershellConnectionPS(String connectserverName, String connectionUri,
            Properties domainCredentials, NativeException nativeException);

    // P26
    public native ArrayList getVolumeSizeNative(Properties domainCredentials, String jserverName,
            String[] jdrivesName, String[] jcolumnList, String jrunspaceName);

    // P27
    public native Object getCultureNative(Properties domainCredentials, String jserverName,
            String jrunspaceName);

    // P28
    public native void getNativeCPUDetails(Properties domainCredentials, String serverName,
            ArrayList monitorList, NativeException nativeException, NativeListener callbacklistener,
            String script, String jrunspaceName);

    // P29
    public native void getNativeMemoryDetails(Properties domainCredentials, String serverName,
            ArrayList monitorList, NativeException nativeException, NativeListener callbacklistener,
            String jrunspaceName);

    // P2
    public native void executeSyncCommand(String connectserverName, String connectionUri,
            String command, String[] jcolumns, Properties domainCredentials,
            NativeListener nativeListener, NativeException nativeException, String emsSnapIn,
            String[] deviceIdarray);

    // P24
    public native void executeMailboxFolderPermissionCommand(String connectserverName,
            String connectionUri, String serverName, String serverVersion, String[] jcolumns,
            String[] jmailboxDNArrayList, String[] jfolderArray, Properties domainCredentials,
            NativeListener nativeListener, NativeException nativeException, String emsSnapIn);
}
