using System.Collections.Generic;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Exchange.WebServices.Data;

/// <summary>
/// Entry points called from Java through the Java Native Interface. Each one builds a fresh
/// EwsData.Ews from the connection arguments, so no connection state carries over between calls.
/// </summary>
internal partial class Module1
{
    /// <summary>
    /// The JNI naming rule binds each of these methods to a native method on the Java side by name.
    /// Renaming a method, or changing its parameter list, breaks that binding.
    /// </summary>
    [System.Runtime.InteropServices.UnmanagedCallersOnly]
    internal static unsafe _jobject* Java_com_welrerel_erp_server_datacollection_Ews_EwsNativeHandler_getRoomUsage(JNIEnv_* jniEnv, _jobject* handler, _jobjectArray* jroomarray, _jstring* ewsUrl, _jstring* serverversion, _jobject* domainCredentials, _jobject* nativeListener, _jobject* nativeException, _jstring* startDate, _jstring* endDate, _jobjectArray* jdatarequired)
    {
        EwsData.Ews ews = new EwsData.Ews(jniEnv, domainCredentials, nativeException, ewsUrl, serverversion);
        return ews.GetRoomUsage(jroomarray, startDate, endDate, nativeListener, jdatarequired);
    }

    [System.Runtime.InteropServices.UnmanagedCallersOnly]
    internal static unsafe _jobject* Java_com_welrerel_erp_server_datacollection_Ews_EwsNativeHandler_getMailboxFolder(JNIEnv_* jniEnv, _jobject* handler, _jstring* ewsUrl, _jstring* serverversion, _jobject* domainCredentials, _jobject* nativeException, _jobjectArray* mailboxUserDNs, _jobject* nativeListener)
    {
        EwsData.Ews ews = new EwsData.Ews(jniEnv, domainCredentials, nativeException, ewsUrl, serverversion);
        // Property names are added in this order for the folder-size report. getUnreadMails builds
        // its own shorter list for the same GetFolderDetails call.
        List<string> properties = new List<string>();
        properties.Add("displayname");
        properties.Add("totalcount");
        properties.Add("folderuniqueid");
        properties.Add("mailboxname");
        properties.Add("foldersize");
        properties.Add("folderpath");
        return ews.GetFolderDetails(jniEnv, nativeException, mailboxUserDNs, nativeListener, properties);
    }

    [System.Runtime.InteropServices.UnmanagedCallersOnly]
    internal static unsafe _jobject* Java_com_welrerel_erp_server_datacollection_Ews_EwsNativeHandler_searchMailbox(JNIEnv_* jniEnv, _jobject* handler, _jstring* ewsUrl, _jstring* serverversion, _jobject* domainCredentials, _jobject* nativeException, _jobjectArray* emailIds, _jobjectArray* mbxIds, _jstring* messageSubjectKeywords, _jstring* messageBodyKeywords, _jstring* attachmentFileKeywords, _jstring* attachmentFileSizeRelation, int attachmentFileSizeKeyword, _jobjectArray* folderArray, _jstring* startDate, _jstring* endDate, _jstring* jFileName, byte jisMSSQL)
    {
        EwsData.Ews ews = new EwsData.Ews(jniEnv, domainCredentials, nativeException, ewsUrl, serverversion);
        EwsData.ContentGathering gathering = new EwsData.ContentGathering(jniEnv, nativeException);

        List<string> properties = new List<string>();
        properties.Add("messageid");
        properties.Add("mailboxId");
        properties.Add("folderdisplayname");
        properties.Add("messageInternetId");
        properties.Add("subject");
        properties.Add("messageFrom");
        properties.Add("messageto");
        properties.Add("itemclass");
        properties.Add("messagesize");
        properties.Add("deliverytime");

        bool hasAttachmentFilter = false;
        List<SearchFilter> keywordFilters = new List<SearchFilter>();
        // The third argument is 0 for the subject keywords and 1 for the body keywords, as passed
        // here.
        keywordFilters = gathering.AddtoStringSearchFilter(messageSubjectKeywords, keywordFilters, 0);
        keywordFilters = gathering.AddtoStringSearchFilter(messageBodyKeywords, keywordFilters, 1);
        // The attachment branch runs when either the size relation or the file keywords are
        // non-null. The size value alone, being a plain int, never triggers it.
        if (attachmentFileSizeRelation != null || attachmentFileKeywords != null)
        {
            ews.setAttachmentVariables(attachmentFileKeywords, attachmentFileSizeRelation, attachmentFileSizeKeyword);
            keywordFilters = gathering.AddtoSizeSearchFilter(keywordFilters);
            hasAttachmentFilter = true;
            // These columns are appended only when there is an attachment filter. They always come
            // after the base columns, so the output has a different column count depending on the
            // filter.
            properties.Add("totalfilename");
            properties.Add("fileExtension");
            properties.Add("attachmentsize");
        }
        // Subject, body and attachment conditions are joined with Or, so an item only needs to
        // match one of them.
        SearchFilter keywordFilter = new SearchFilter.SearchFilterCollection(LogicalOperator.Or, keywordFilters.ToArray());

        List<SearchFilter> dateFilters = new List<SearchFilter>();
        dateFilters = gathering.AddtoDateSearchFilter(">=", startDate, dateFilters);
        dateFilters = gathering.AddtoDateSearchFilter("<=", endDate, dateFilters);
        dateFilters.Add(keywordFilter);
        // The date bounds and the keyword group are joined with And. An item must fall inside the
        // date range and also match at least one keyword condition.
        SearchFilter searchFilter = new SearchFilter.SearchFilterCollection(LogicalOperator.And, dateFilters.ToArray());

        // Only a value of exactly 1 selects the "|**|" separator. Any other byte value gets a tab.
        string separator = jisMSSQL == 1 ? "|**|" : "\t";
        // This flag means "not MS SQL". getAgeOfMessage passes the opposite flag, so keep the two
        // sets of calls apart when you change them.
        bool notMsSql = jisMSSQL != 1;

        List<string> mailAddresses = ews.convertJsObjArrayToList(emailIds);
        // The Java array is read into a list of int. Ids are expected to fit in that range.
        List<int> mailboxIds = ews.convertJsLongArrayToList(mbxIds);
        List<string> folders = ews.convertJsObjArrayToList(folderArray);
        return ews.GetMailboxContent(jniEnv, nativeException, mailAddresses, mailboxIds, searchFilter, properties, folders, jFileName, separator, notMsSql, hasAttachmentFilter);
    }

    [System.Runtime.InteropServices.UnmanagedCallersOnly]
    internal static unsafe _jobject* Java_com_welrerel_erp_server_datacollection_Ews_EwsNativeHandler_searchPublicFolder(JNIEnv_* jniEnv, _jobject* handler, _jstring* ewsUrl, _jstring* serverversion, _jobject* domainCredentials, _jobject* nativeException, _jobjectArray* entryIds, _jobjectArray* pfIds, _jstring* messageSubjectKeywords, _jstring* messageBodyKeywords, _jstring* attachmentFileKeywords, _jstring* attachmentFileSizeRelation, int attachmentFileSizeKeyword, _jstring* startDate, _jstring* endDate, _jstring* jFileName, byte jisMSSQL)
    {
        EwsData.Ews ews = new EwsData.Ews(jniEnv, domainCredentials, nativeException, ewsUrl, serverversion);
        EwsData.ContentGathering gathering = new EwsData.ContentGathering(jniEnv, nativeException);

        // Unlike the mailbox search, this list has no "folderdisplayname" entry, so public folder
        // output has one column fewer.
        List<string> properties = new List<string>();
        properties.Add("messageid");
        properties.Add("mailboxId");
        properties.Add("messageInternetId");
        properties.Add("subject");
        properties.Add("messageFrom");
        properties.Add("messageto");
        properties.Add("itemclass");
        properties.Add("messagesize");
        properties.Add("deliverytime");

        bool hasAttachmentFilter = false;
        List<SearchFilter> keywordFilters = new List<SearchFilter>();
        keywordFilters = gathering.AddtoStringSearchFilter(messageSubjectKeywords, keywordFilters, 0);
        keywordFilters = gathering.AddtoStringSearchFilter(messageBodyKeywords, keywordFilters, 1);
        if (attachmentFileSizeRelation != null || attachmentFileKeywords != null)
        {
            ews.setAttachmentVariables(attachmentFileKeywords, attachmentFileSizeRelation, attachmentFileSizeKeyword);
            keywordFilters = gathering.AddtoSizeSearchFilter(keywordFilters);
            hasAttachmentFilter = true;
            properties.Add("totalfilename");
            properties.Add("fileExtension");
            properties.Add("attachmentsize");
        }
        SearchFilter keywordFilter = new SearchFilter.SearchFilterCollection(LogicalOperator.Or, keywordFilters.ToArray());

        List<SearchFilter> dateFilters = new List<SearchFilter>();
        dateFilters = gathering.AddtoDateSearchFilter(">=", startDate, dateFilters);
        dateFilters = gathering.AddtoDateSearchFilter("<=", endDate, dateFilters);
        dateFilters.Add(keywordFilter);
        SearchFilter searchFilter = new SearchFilter.SearchFilterCollection(LogicalOperator.And, dateFilters.ToArray());

        string separator = jisMSSQL == 1 ? "|**|" : "\t";
        bool notMsSql = jisMSSQL != 1;

        List<string> entries = ews.convertJsObjArrayToList(entryIds);
        List<int> publicFolderIds = ews.convertJsLongArrayToList(pfIds);
        return ews.GetPublicFolderContent(jniEnv, nativeException, entries, publicFolderIds, searchFilter, properties, jFileName, separator, notMsSql, hasAttachmentFilter);
    }

    [System.Runtime.InteropServices.UnmanagedCallersOnly]
    internal static unsafe _jobject* Java_com_welrerel_erp_server_datacollection_Ews_EwsNativeHandler_getUnreadMails(JNIEnv_* jniEnv, _jobject* handler, _jstring* ewsUrl, _jstring* serverversion, _jobject* domainCredentials, _jobject* nativeException, _jobjectArray* mailboxUserDNs, _jobject* nativeListener)
    {
        EwsData.Ews ews = new EwsData.Ews(jniEnv, domainCredentials, nativeException, ewsUrl, serverversion);
        List<string> properties = new List<string>();
        properties.Add("displayname");
        properties.Add("unreadcount");
        properties.Add("totalcount");
        properties.Add("mailboxname");
        return ews.GetFolderDetails(jniEnv, nativeException, mailboxUserDNs, nativeListener, properties);
    }

    [System.Runtime.InteropServices.UnmanagedCallersOnly]
    internal static unsafe _jobject* Java_com_welrerel_erp_server_datacollection_Ews_EwsNativeHandler_getAgeOfMessage(JNIEnv_* jniEnv, _jobject* handler, _jstring* ewsUrl, _jstring* serverversion, _jobject* domainCredentials, _jobject* nativeException, _jobjectArray* emailIds, _jobjectArray* mbxIds, _jobjectArray* folderArray, _jstring* startDate, _jstring* endDate, _jstring* jFileName, byte jisMSSQL, _jstring* tableName, _jobjectArray* columns)
    {
        EwsData.Ews ews = new EwsData.Ews(jniEnv, domainCredentials, nativeException, ewsUrl, serverversion);
        EwsData.ContentGathering gathering = new EwsData.ContentGathering(jniEnv, nativeException);

        SearchFilter searchFilter = null;
        // The date filter is built only when both dates are given. If either one is null, no
        // filter is built and null goes to GetAgeOfMessage.
        if (startDate != null && endDate != null)
        {
            List<SearchFilter> dateFilters = new List<SearchFilter>();
            dateFilters = gathering.AddtoDateSearchFilter(">=", startDate, dateFilters);
            dateFilters = gathering.AddtoDateSearchFilter("<=", endDate, dateFilters);
            searchFilter = new SearchFilter.SearchFilterCollection(LogicalOperator.And, dateFilters.ToArray());
        }

        string separator = jisMSSQL == 1 ? "|**|" : "\t";
        // Unlike the other search entry points, GetAgeOfMessage receives the "is MS SQL" flag,
        // which is true when jisMSSQL is 1.
        bool isMsSql = jisMSSQL == 1;

        // The property list is passed as null here, unlike the other entry points, which pass an
        // explicit column list.
        List<string> properties = null;
        List<string> folders = ews.convertJsObjArrayToList(folderArray);
        List<string> mailAddresses = ews.convertJsObjArrayToList(emailIds);
        List<int> mailboxIds = ews.convertJsLongArrayToList(mbxIds);
        return ews.GetAgeOfMessage(jniEnv, nativeException, mailAddresses, mailboxIds, searchFilter, properties, folders, jFileName, separator, isMsSql, tableName, columns);
    }

    [System.Runtime.InteropServices.UnmanagedCallersOnly]
    internal static unsafe _jobject* Java_com_welrerel_erp_server_datacollection_Ews_EwsNativeHandler_getMailRespTime(JNIEnv_* jniEnv, _jobject* handler, _jstring* ewsUrl, _jstring* serverversion, _jobject* domainCredentials, _jobject* nativeException, _jobjectArray* emailIds, _jobjectArray* mbxIds, _jstring* startDate, _jstring* endDate, _jstring* jFileName, byte jisMSSQL)
    {
        EwsData.Ews ews = new EwsData.Ews(jniEnv, domainCredentials, nativeException, ewsUrl, serverversion);
        EwsData.ContentGathering gathering = new EwsData.ContentGathering(jniEnv, nativeException);

        SearchFilter searchFilter = null;
        // The same rule applies here: both dates are required, or the search gets a null filter.
        if (startDate != null && endDate != null)
        {
            List<SearchFilter> dateFilters = new List<SearchFilter>();
            dateFilters = gathering.AddtoDateSearchFilter(">=", startDate, dateFilters);
            dateFilters = gathering.AddtoDateSearchFilter("<=", endDate, dateFilters);
            searchFilter = new SearchFilter.SearchFilterCollection(LogicalOperator.And, dateFilters.ToArray());
        }

        // The property names ending in "_MRT" are used only by the response-time search. They are
        // kept distinct from "messageFrom" and "messageto" used in the other searches.
        List<string> properties = new List<string>();
        properties.Add("messageFrom_MRT");
        properties.Add("messageto_MRT");
        properties.Add("subject");
        properties.Add("messageInternetId");
        properties.Add("inreplyto");
        properties.Add("deliverytime");
        properties.Add("datetimesent");
        properties.Add("mailboxId");
        properties.Add("receivedBy");

        string separator = jisMSSQL == 1 ? "|**|" : "\t";
        bool notMsSql = jisMSSQL != 1;

        List<string> mailAddresses = ews.convertJsObjArrayToList(emailIds);
        List<int> mailboxIds = ews.convertJsLongArrayToList(mbxIds);
        // No folder list and no attachment filter are passed for the response-time search. Only
        // the optional date range restricts it.
        return ews.GetMailboxContent(jniEnv, nativeException, mailAddresses, mailboxIds, searchFilter, properties, null, jFileName, separator, notMsSql, false);
    }

    /// <summary>
    /// The return value is marshalled as a one-byte boolean for native callers.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool CertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
    {
        // A certificate is accepted only when SslPolicyErrors reports no error at all. Any name
        // mismatch or chain problem rejects the connection.
        return sslPolicyErrors == SslPolicyErrors.None;
    }
}
