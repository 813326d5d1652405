using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using Microsoft.Exchange.WebServices.Data;
using msclr.interop;

namespace EwsData
{
    // Declarations of the EWS job members that later work fills; each throws until then.
    public unsafe class Ews : PowershellData.CommonUtil
    {
        private const String DateFormat = "yyyy-MM-dd HH:mm:ss";

        private ExchangeService service;

        /// <summary>
        /// Connects as domainName\userName of domainCredentials at ewsUrl, asking for Exchange 2007
        /// SP1 when serverVersion names 2007 and for 2010 SP1 otherwise. The server's certificate is
        /// checked by Module1.CertificateValidationCallback.
        /// </summary>
        public Ews(JNIEnv_* jniEnv, _jobject* domainCredentials, _jobject* nativeException, _jstring* ewsUrl, _jstring* serverVersion)
        {
            InitializeJNIIDs(jniEnv);
            setErrorObject(nativeException);
            Log(2, "Ews::Ews starts");
            String version = ConvertJStringToCSString(serverVersion) ?? "";
            // Obsolete for HttpClient, but HttpWebRequest, which EWS requests go through, reads it.
#pragma warning disable SYSLIB0014
            ServicePointManager.ServerCertificateValidationCallback = Module1.CertificateValidationCallback;
#pragma warning restore SYSLIB0014
            service = new ExchangeService(version.Contains("2007") ? ExchangeVersion.Exchange2007_SP1 : ExchangeVersion.Exchange2010_SP1);
            service.Credentials = new WebCredentials(GetJNIPropertyValue(domainCredentials, "userName"), GetJNIPropertyValue(domainCredentials, "password"), GetJNIPropertyValue(domainCredentials, "domainName"));
            try
            {
                service.Url = new Uri(ConvertJStringToCSString(ewsUrl));
            }
            catch (Exception e)
            {
                // Without a Url each request fails, and is reported for its mailbox.
                Log(2, "Ews::Ews exception: " + e.Message);
            }
        }

        /// <summary>
        /// For each room, sends a row of the jdatarequired columns for every meeting of its calendar
        /// that overlaps startDate to endDate, and returns the number of rows sent.
        /// </summary>
        public _jobject* GetRoomUsage(_jobjectArray* jroomarray, _jstring* startDate, _jstring* endDate, _jobject* nativeListener, _jobjectArray* jdatarequired)
        {
            Log(2, "Ews::GetRoomUsage starts");
            int count = 0;
            List<String> columns = convertJsObjArrayToList(jdatarequired);
            foreach (String room in convertJsObjArrayToList(jroomarray))
            {
                try
                {
                    DateTime start = DateTime.Parse(ConvertJStringToCSString(startDate), CultureInfo.InvariantCulture);
                    DateTime end = DateTime.Parse(ConvertJStringToCSString(endDate), CultureInfo.InvariantCulture);
                    FindItemsResults<Appointment> meetings = service.FindAppointments(new FolderId(WellKnownFolderName.Calendar, new Mailbox(room)), new CalendarView(start, end));
                    if (meetings.Items.Count > 0)
                    {
                        service.LoadPropertiesForItems(meetings.Items, new PropertySet(BasePropertySet.FirstClassProperties, AppointmentSchema.RequiredAttendees, AppointmentSchema.OptionalAttendees));
                    }
                    foreach (Appointment meeting in meetings.Items)
                    {
                        Dictionary<String, String> values = new Dictionary<String, String>();
                        values["roomname"] = room;
                        values["subject"] = meeting.Subject;
                        values["organizer"] = meeting.Organizer.Address;
                        values["starttime"] = meeting.Start.ToString(DateFormat);
                        values["endtime"] = meeting.End.ToString(DateFormat);
                        // Only the minutes inside the range count for a meeting that crosses its edge.
                        values["duration"] = ((meeting.End < end ? meeting.End : end) - (meeting.Start > start ? meeting.Start : start)).TotalMinutes.ToString(CultureInfo.InvariantCulture);
                        values["attendees"] = "";
                        foreach (Attendee attendee in meeting.RequiredAttendees)
                        {
                            values["attendees"] += attendee.Address + ";";
                        }
                        foreach (Attendee attendee in meeting.OptionalAttendees)
                        {
                            values["attendees"] += attendee.Address + ";";
                        }
                        values["location"] = meeting.Location;
                        sendRow(values, columns, nativeListener);
                        count++;
                    }
                }
                catch (Exception e)
                {
                    Log(2, "Ews::GetRoomUsage exception: " + e.Message);
                    FillError(room, "ERROR", "EWS_FAILED", "EWS", "Mailbox", e.Message);
                }
            }
            Log(2, "Ews::GetRoomUsage ends with " + count + " rows");
            return NewJNIInteger(count);
        }

        /// <summary>
        /// Sends a row of the properties for every folder below each mailbox's root (folder size in
        /// bytes, path as "/Inbox/Projects"), and returns the number of rows sent.
        /// </summary>
        public _jobject* GetFolderDetails(JNIEnv_* jniEnv, _jobject* nativeException, _jobjectArray* mailboxUserDNs, _jobject* nativeListener, List<string> properties)
        {
            Log(2, "Ews::GetFolderDetails starts");
            int count = 0;
            ExtendedPropertyDefinition folderSize = new ExtendedPropertyDefinition(0x0E08, MapiPropertyType.Long);
            ExtendedPropertyDefinition folderPath = new ExtendedPropertyDefinition(0x66B5, MapiPropertyType.String);
            foreach (String mailbox in convertJsObjArrayToList(mailboxUserDNs))
            {
                try
                {
                    FolderView view = new FolderView(100);
                    view.Traversal = FolderTraversal.Deep;
                    view.PropertySet = new PropertySet(BasePropertySet.FirstClassProperties, folderSize, folderPath);
                    FindFoldersResults folders;
                    do
                    {
                        folders = service.FindFolders(new FolderId(WellKnownFolderName.MsgFolderRoot, new Mailbox(mailbox)), view);
                        foreach (Folder folder in folders.Folders)
                        {
                            long size;
                            String path;
                            folder.TryGetProperty(folderSize, out size);
                            folder.TryGetProperty(folderPath, out path);
                            Dictionary<String, String> values = new Dictionary<String, String>();
                            values["displayname"] = folder.DisplayName;
                            values["totalcount"] = folder.TotalCount.ToString();
                            values["unreadcount"] = folder.UnreadCount.ToString();
                            values["folderuniqueid"] = folder.Id.UniqueId;
                            values["mailboxname"] = mailbox;
                            values["foldersize"] = size.ToString();
                            // The path's separator is U+FFFE, before each folder name.
                            values["folderpath"] = (path ?? "").Replace('\uFFFE', '/');
                            sendRow(values, properties, nativeListener);
                            count++;
                        }
                        view.Offset = folders.NextPageOffset ?? 0;
                    } while (folders.MoreAvailable);
                }
                catch (Exception e)
                {
                    Log(2, "Ews::GetFolderDetails exception: " + e.Message);
                    FillError(mailbox, "ERROR", "EWS_FAILED", "EWS", "Mailbox", e.Message);
                }
            }
            Log(2, "Ews::GetFolderDetails ends with " + count + " rows");
            return NewJNIInteger(count);
        }

        /// <summary>
        /// Hands the listener a java.util.Hashtable of each column to its value, "" when there is none.
        /// </summary>
        private void sendRow(Dictionary<String, String> values, List<String> columns, _jobject* listener)
        {
            _jobject* row = NewJNIHashtable();
            marshal_context context = new marshal_context();
            foreach (String column in columns)
            {
                String value;
                PutJNIHashValue(row, values.TryGetValue(column, out value) && value != null ? value : "", context.Marshal_AsSByte(column));
            }
            context.Dispose();
            UpdateJNIListener(listener, row);
            Module1.DeleteLocalRef(env, row);
        }

        private _jobject* NewJNIInteger(int value)
        {
            jvalue arg = default;
            arg.i = value;
            return env->NewObjectA(intClass, intConID, &arg);
        }
        public void setAttachmentVariables(_jstring* attachmentFileKeywords, _jstring* attachmentFileSizeRelation, int attachmentFileSizeKeyword) { throw new NotImplementedException(); }
        /// <summary>
        /// Reads a java.lang.Long[] into ints; a null element gives 0.
        /// </summary>
        public List<int> convertJsLongArrayToList(_jobjectArray* array)
        {
            List<int> result = new List<int>();
            int length = array == null ? 0 : Module1.GetArrayElementCount(env, (_jarray*)array);
            for (int i = 0; i < length; i++)
            {
                _jobject* element = Module1.GetObjectArrayElement(env, array, i);
                result.Add(element == null ? 0 : (int)env->CallLongMethodA(element, longValueID, null));
                if (element != null)
                {
                    Module1.DeleteLocalRef(env, element);
                }
            }
            return result;
        }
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
