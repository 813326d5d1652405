using System;
using System.Collections.Generic;
using Microsoft.Exchange.WebServices.Data;

namespace EwsData
{
    // Declarations of the EWS job members that later work fills; each throws until then.
    public unsafe class Ews : PowershellData.CommonUtil
    {
        public Ews(JNIEnv_* jniEnv, _jobject* domainCredentials, _jobject* nativeException, _jstring* ewsUrl, _jstring* serverVersion)
        {
            InitializeJNIIDs(jniEnv);
            setErrorObject(nativeException);
        }

        public _jobject* GetRoomUsage(_jobjectArray* jroomarray, _jstring* startDate, _jstring* endDate, _jobject* nativeListener, _jobjectArray* jdatarequired) { throw new NotImplementedException(); }
        public _jobject* GetFolderDetails(JNIEnv_* jniEnv, _jobject* nativeException, _jobjectArray* mailboxUserDNs, _jobject* nativeListener, List<string> properties) { throw new NotImplementedException(); }
        public void setAttachmentVariables(_jstring* attachmentFileKeywords, _jstring* attachmentFileSizeRelation, int attachmentFileSizeKeyword) { throw new NotImplementedException(); }
        public List<int> convertJsLongArrayToList(_jobjectArray* array) { throw new NotImplementedException(); }
        public _jobject* GetMailboxContent(JNIEnv_* jniEnv, _jobject* nativeException, List<string> mailAddresses, List<int> mailboxIds, SearchFilter searchFilter, List<string> properties, List<string> folders, _jstring* jFileName, string separator, bool notMsSql, bool hasAttachmentFilter) { throw new NotImplementedException(); }
        public _jobject* GetPublicFolderContent(JNIEnv_* jniEnv, _jobject* nativeException, List<string> entryIds, List<int> publicFolderIds, SearchFilter searchFilter, List<string> properties, _jstring* jFileName, string separator, bool notMsSql, bool hasAttachmentFilter) { throw new NotImplementedException(); }
        public _jobject* GetAgeOfMessage(JNIEnv_* jniEnv, _jobject* nativeException, List<string> mailAddresses, List<int> mailboxIds, SearchFilter searchFilter, List<string> properties, List<string> folders, _jstring* jFileName, string separator, bool isMsSql, _jstring* tableName, _jobjectArray* columns) { throw new NotImplementedException(); }
    }

    public unsafe class ContentGathering : PowershellData.CommonUtil
    {
        public ContentGathering(JNIEnv_* jniEnv, _jobject* nativeException)
        {
            InitializeJNIIDs(jniEnv);
            setErrorObject(nativeException);
        }

        public List<SearchFilter> AddtoStringSearchFilter(_jstring* keywords, List<SearchFilter> filters, int field) { throw new NotImplementedException(); }
        public List<SearchFilter> AddtoSizeSearchFilter(List<SearchFilter> filters) { throw new NotImplementedException(); }
        public List<SearchFilter> AddtoDateSearchFilter(string relation, _jstring* date, List<SearchFilter> filters) { throw new NotImplementedException(); }
    }
}
