package com.welrerel.erp.server.datacollection.Ews;

import java.util.Properties;

import com.welrerel.erp.server.datacollection.NativeException;
import com.welrerel.erp.server.datacollection.NativeListener;

/**
 * The EWS native methods of libPowershellData.so. Each is bound by JNI naming to
 * the Java_..._Ews_EwsNativeHandler_* entry point of the same name; the parameters are in that
 * entry point's order. Mailbox and public folder ids (mbxIds, pfIds) are java.lang.Long.
 */
public class EwsNativeHandler {
    static {
        System.loadLibrary("PowershellData");
    }

    public native Object getRoomUsage(String[] jroomarray, String ewsUrl, String serverversion,
            Properties domainCredentials, NativeListener nativeListener,
            NativeException nativeException, String startDate, String endDate,
            String[] jdatarequired);

    public native Object getMailboxFolder(String ewsUrl, String serverversion,
            Properties domainCredentials, NativeException nativeException, String[] mailboxUserDNs,
            NativeListener nativeListener);

    public native Object searchMailbox(String ewsUrl, String serverversion,
            Properties domainCredentials, NativeException nativeException, String[] emailIds,
            Long[] mbxIds, String messageSubjectKeywords, String messageBodyKeywords,
            String attachmentFileKeywords, String attachmentFileSizeRelation,
            int attachmentFileSizeKeyword, String[] folderArray, String startDate, String endDate,
            String jFileName, boolean jisMSSQL);

    public native Object searchPublicFolder(String ewsUrl, String serverversion,
            Properties domainCredentials, NativeException nativeException, String[] entryIds,
            Long[] pfIds, String messageSubjectKeywords, String messageBodyKeywords,
            String attachmentFileKeywords, String attachmentFileSizeRelation,
            int attachmentFileSizeKeyword, String startDate, String endDate, String jFileName,
            boolean jisMSSQL);

    public native Object getUnreadMails(String ewsUrl, String serverversion,
            Properties domainCredentials, NativeException nativeException, String[] mailboxUserDNs,
            NativeListener nativeListener);

    public native Object getAgeOfMessage(String ewsUrl, String serverversion,
            Properties domainCredentials, NativeException nativeException, String[] emailIds,
            Long[] mbxIds, String[] folderArray, String startDate, String endDate, String jFileName,
            boolean jisMSSQL, String tableName, String[] columns);

    public native Object getMailRespTime(String ewsUrl, String serverversion,
            Properties domainCredentials, NativeException nativeException, String[] emailIds,
            Long[] mbxIds, String startDate, String endDate, String jFileName, boolean jisMSSQL);
}
