using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Microsoft.Exchange.WebServices.Data;
using msclr.interop;

namespace EwsData
{
    public unsafe class Ews : PowershellData.CommonUtil
    {
        private const String DateFormat = "yyyy-MM-dd HH:mm:ss";

        private static readonly ExtendedPropertyDefinition folderSize = new ExtendedPropertyDefinition(0x0E08, MapiPropertyType.Long);
        private static readonly ExtendedPropertyDefinition folderPath = new ExtendedPropertyDefinition(0x66B5, MapiPropertyType.String);

        private ExchangeService service;

        // The attachment condition of a search, which writeItems checks for each attachment.
        private List<String> attachmentKeywords = new List<String>();
        private String attachmentSizeRelation;
        private long attachmentSize;

        // The subject and body filters of a search with an attachment condition, kept for this
        // call's thread by ContentGathering.AddtoSizeSearchFilter.
        [ThreadStatic]
        internal static List<SearchFilter> keywordFilters;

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
                        values["organizer"] = meeting.Organizer?.Address;
                        values["starttime"] = meeting.Start.ToString(DateFormat);
                        values["endtime"] = meeting.End.ToString(DateFormat);
                        // Only the minutes inside the range count for a meeting that crosses its edge.
                        values["duration"] = ((meeting.End < end ? meeting.End : end) - (meeting.Start > start ? meeting.Start : start)).TotalMinutes.ToString(CultureInfo.InvariantCulture);
                        values["attendees"] = String.Concat(meeting.RequiredAttendees.Concat(meeting.OptionalAttendees).Select(attendee => attendee.Address + ";"));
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
            foreach (String mailbox in convertJsObjArrayToList(mailboxUserDNs))
            {
                try
                {
                    foreach (Folder folder in findFolders(mailbox, null))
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

        /// <summary>
        /// The folders below the mailbox's root, with their size and path; only those named in names
        /// when it lists any.
        /// </summary>
        private List<Folder> findFolders(String mailbox, List<String> names)
        {
            List<Folder> result = new List<Folder>();
            SearchFilter filter = null;
            if (names != null && names.Count > 0)
            {
                filter = new SearchFilter.SearchFilterCollection(LogicalOperator.Or, names.Select(name => (SearchFilter)new SearchFilter.IsEqualTo(FolderSchema.DisplayName, name)).ToArray());
            }
            FolderView view = new FolderView(100);
            view.Traversal = FolderTraversal.Deep;
            view.PropertySet = new PropertySet(BasePropertySet.FirstClassProperties, folderSize, folderPath);
            FindFoldersResults folders;
            do
            {
                folders = service.FindFolders(new FolderId(WellKnownFolderName.MsgFolderRoot, new Mailbox(mailbox)), filter, view);
                result.AddRange(folders.Folders);
                view.Offset = folders.NextPageOffset ?? 0;
            } while (folders.MoreAvailable);
            return result;
        }

        /// <summary>
        /// Every item of the folder that searchFilter finds, page by page, with recipients and attachments.
        /// </summary>
        private List<Item> findItems(FolderId folderId, SearchFilter searchFilter)
        {
            List<Item> result = new List<Item>();
            ItemView view = new ItemView(100);
            FindItemsResults<Item> items;
            do
            {
                items = service.FindItems(folderId, searchFilter, view);
                if (items.Items.Count > 0)
                {
                    service.LoadPropertiesForItems(items.Items, new PropertySet(BasePropertySet.FirstClassProperties, EmailMessageSchema.ToRecipients, ItemSchema.Attachments));
                }
                result.AddRange(items.Items);
                view.Offset = items.NextPageOffset ?? 0;
            } while (items.MoreAvailable);
            return result;
        }

        internal static List<String> splitKeywords(String keywords)
        {
            return (keywords ?? "").Split(',').Select(keyword => keyword.Trim()).Where(keyword => keyword != "").ToList();
        }

        /// <summary>
        /// Keeps the attachment condition: comma-separated file name keywords, a size relation
        /// (">", ">=", "<", "<=" or "="; any other checks no size) and a size in KB.
        /// </summary>
        public void setAttachmentVariables(_jstring* attachmentFileKeywords, _jstring* attachmentFileSizeRelation, int attachmentFileSizeKeyword)
        {
            attachmentKeywords = splitKeywords(ConvertJStringToCSString(attachmentFileKeywords));
            attachmentSizeRelation = ConvertJStringToCSString(attachmentFileSizeRelation);
            attachmentSize = attachmentFileSizeKeyword * 1024L;
            Log(2, "Ews::setAttachmentVariables " + String.Join(",", attachmentKeywords) + " " + attachmentSizeRelation + " " + attachmentSize);
        }

        private bool isMatchingAttachment(Attachment attachment)
        {
            if (attachmentKeywords.Count > 0 && !attachmentKeywords.Exists(keyword => (attachment.Name ?? "").IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0))
            {
                return false;
            }
            switch (attachmentSizeRelation)
            {
                case ">": return attachment.Size > attachmentSize;
                case ">=": return attachment.Size >= attachmentSize;
                case "<": return attachment.Size < attachmentSize;
                case "<=": return attachment.Size <= attachmentSize;
                case "=": return attachment.Size == attachmentSize;
                default: return true;
            }
        }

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

        /// <summary>
        /// Writes a line for each item that searchFilter finds in the listed folders of each mailbox
        /// (all of them when none are listed).
        /// </summary>
        public _jobject* GetMailboxContent(JNIEnv_* jniEnv, _jobject* nativeException, List<string> mailAddresses, List<int> mailboxIds, SearchFilter searchFilter, List<string> properties, List<string> folders, _jstring* jFileName, string separator, bool notMsSql, bool hasAttachmentFilter)
        {
            Log(2, "Ews::GetMailboxContent starts");
            return writeContent(mailAddresses, mailboxIds, mailbox => findFolders(mailbox, folders), searchFilter, properties, jFileName, separator, notMsSql, hasAttachmentFilter);
        }

        /// <summary>
        /// As GetMailboxContent, over the public folders whose hex entry ids are given.
        /// </summary>
        public _jobject* GetPublicFolderContent(JNIEnv_* jniEnv, _jobject* nativeException, List<string> entryIds, List<int> publicFolderIds, SearchFilter searchFilter, List<string> properties, _jstring* jFileName, string separator, bool notMsSql, bool hasAttachmentFilter)
        {
            Log(2, "Ews::GetPublicFolderContent starts");
            return writeContent(entryIds, publicFolderIds, entryId => new List<Folder> { Folder.Bind(service, new FolderId(service.ConvertId(new AlternatePublicFolderId(IdFormat.HexEntryId, entryId), IdFormat.EwsId).FolderId)) },
                                searchFilter, properties, jFileName, separator, notMsSql, hasAttachmentFilter);
        }

        /// <summary>
        /// As GetMailboxContent, with a line of the named columns for each item, ageofmessage among
        /// them; tableName, the table the caller loads the file into, is only logged.
        /// </summary>
        public _jobject* GetAgeOfMessage(JNIEnv_* jniEnv, _jobject* nativeException, List<string> mailAddresses, List<int> mailboxIds, SearchFilter searchFilter, List<string> properties, List<string> folders, _jstring* jFileName, string separator, bool isMsSql, _jstring* tableName, _jobjectArray* columns)
        {
            Log(2, "Ews::GetAgeOfMessage starts for table " + ConvertJStringToCSString(tableName));
            return writeContent(mailAddresses, mailboxIds, mailbox => findFolders(mailbox, folders), searchFilter, properties ?? convertJsObjArrayToList(columns), jFileName, separator, !isMsSql, false);
        }

        /// <summary>
        /// Creates the file, writes the lines of each source's folders (a mailbox or public folder,
        /// with its id), and returns a java.util.ArrayList of the lines written for each source.
        /// </summary>
        private _jobject* writeContent(List<String> sources, List<int> ids, Func<String, List<Folder>> foldersOf, SearchFilter searchFilter, List<String> properties, _jstring* jFileName, String separator, bool notMsSql, bool hasAttachmentFilter)
        {
            _jobject* counts = NewJNIList();
            String fileName = ConvertJStringToCSString(jFileName);
            try
            {
                using (StreamWriter file = new StreamWriter(fileName, false, new UTF8Encoding(false)))
                {
                    for (int i = 0; i < sources.Count; i++)
                    {
                        int lines = 0;
                        try
                        {
                            foreach (Folder folder in foldersOf(sources[i]))
                            {
                                lines += writeItems(file, folder, ids[i], searchFilter, properties, separator, notMsSql, hasAttachmentFilter);
                            }
                        }
                        catch (Exception e)
                        {
                            Log(2, "Ews::writeContent exception: " + e.Message);
                            FillError(sources[i], "ERROR", "EWS_FAILED", "EWS", "Mailbox", e.Message);
                        }
                        _jobject* count = NewJNIInteger(lines);
                        AddJNIListValue(counts, count);
                        Module1.DeleteLocalRef(env, count);
                    }
                }
            }
            catch (Exception e)
            {
                Log(2, "Ews::writeContent exception: " + e.Message);
                FillError(fileName ?? "", "ERROR", "EWS_FAILED", "EWS", "File", e.Message);
            }
            return counts;
        }

        /// <summary>
        /// Writes a line for each item of the folder that searchFilter finds. With an attachment
        /// condition an item gets a line for each matching attachment, or, when it has none but
        /// matches a subject or body keyword, one line with empty attachment columns.
        /// </summary>
        private int writeItems(StreamWriter file, Folder folder, int id, SearchFilter searchFilter, List<String> properties, String separator, bool notMsSql, bool hasAttachmentFilter)
        {
            int lines = 0;
            List<String> keywordMatches = new List<String>();
            if (hasAttachmentFilter && keywordFilters.Count > 0)
            {
                keywordMatches = findItems(folder.Id, new SearchFilter.SearchFilterCollection(LogicalOperator.Or, keywordFilters.ToArray())).Select(item => item.Id.UniqueId).ToList();
            }
            foreach (Item item in findItems(folder.Id, searchFilter))
            {
                Dictionary<String, String> values = itemValues(item, folder, id);
                List<Attachment> attachments = hasAttachmentFilter ? item.Attachments.Where(isMatchingAttachment).ToList() : new List<Attachment>();
                if (attachments.Count == 0 && (!hasAttachmentFilter || keywordMatches.Contains(item.Id.UniqueId)))
                {
                    file.Write(formatLine(values, properties, separator, notMsSql));
                    lines++;
                }
                foreach (Attachment attachment in attachments)
                {
                    values["totalfilename"] = attachment.Name;
                    values["fileExtension"] = Path.GetExtension(attachment.Name ?? "").TrimStart('.');
                    values["attachmentsize"] = attachment.Size.ToString();
                    file.Write(formatLine(values, properties, separator, notMsSql));
                    lines++;
                }
            }
            return lines;
        }

        private Dictionary<String, String> itemValues(Item item, Folder folder, int id)
        {
            Dictionary<String, String> values = new Dictionary<String, String>();
            values["messageid"] = item.Id.UniqueId;
            values["mailboxId"] = id.ToString();
            values["folderdisplayname"] = folder.DisplayName;
            values["subject"] = item.Subject;
            values["itemclass"] = item.ItemClass;
            values["messagesize"] = item.Size.ToString();
            values["deliverytime"] = item.DateTimeReceived.ToString(DateFormat);
            values["datetimesent"] = item.DateTimeSent.ToString(DateFormat);
            // Whole days since the item was received.
            values["ageofmessage"] = ((int)(DateTime.Now - item.DateTimeReceived).TotalDays).ToString();
            EmailMessage message = item as EmailMessage;
            if (message != null)
            {
                values["messageInternetId"] = message.InternetMessageId;
                values["inreplyto"] = message.InReplyTo;
                values["messageFrom"] = values["messageFrom_MRT"] = message.From?.Address;
                values["messageto"] = values["messageto_MRT"] = String.Concat(message.ToRecipients.Select(recipient => recipient.Address + ";"));
                values["receivedBy"] = message.ReceivedBy?.Address;
            }
            return values;
        }

        /// <summary>
        /// The values of the properties joined by the separator: escaped for a tab-separated load,
        /// and with line breaks as spaces for MS SQL's bulk load, which has no escapes.
        /// </summary>
        private String formatLine(Dictionary<String, String> values, List<String> properties, String separator, bool notMsSql)
        {
            List<String> fields = new List<String>();
            foreach (String property in properties)
            {
                String value;
                values.TryGetValue(property, out value);
                value = value ?? "";
                fields.Add(notMsSql ? value.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n")
                                    : value.Replace("\r", " ").Replace("\n", " "));
            }
            return String.Join(separator, fields) + "\n";
        }
    }

    public unsafe class ContentGathering : PowershellData.CommonUtil
    {
        public ContentGathering(JNIEnv_* jniEnv, _jobject* nativeException)
        {
            InitializeJNIIDs(jniEnv);
            setErrorObject(nativeException);
        }

        /// <summary>
        /// Adds a filter for each comma-separated keyword: the subject contains it (field 0) or the
        /// body does (field 1).
        /// </summary>
        public List<SearchFilter> AddtoStringSearchFilter(_jstring* keywords, List<SearchFilter> filters, int field)
        {
            foreach (String keyword in Ews.splitKeywords(ConvertJStringToCSString(keywords)))
            {
                filters.Add(new SearchFilter.ContainsSubstring(field == 0 ? ItemSchema.Subject : ItemSchema.Body, keyword));
            }
            return filters;
        }

        /// <summary>
        /// Adds the attachment condition as "has attachments": Ews checks each attachment's name and
        /// size. The subject and body filters so far are kept for Ews, for the items that match them
        /// without a matching attachment.
        /// </summary>
        public List<SearchFilter> AddtoSizeSearchFilter(List<SearchFilter> filters)
        {
            Ews.keywordFilters = new List<SearchFilter>(filters);
            filters.Add(new SearchFilter.IsEqualTo(ItemSchema.HasAttachments, true));
            return filters;
        }

        /// <summary>
        /// Adds a bound on the time an item was received: ">=" for the start date, "<=" for the end
        /// date. A null date adds none; a date that can't be read is reported and adds none.
        /// </summary>
        public List<SearchFilter> AddtoDateSearchFilter(string relation, _jstring* date, List<SearchFilter> filters)
        {
            String text = ConvertJStringToCSString(date);
            if (text == null)
            {
                return filters;
            }
            try
            {
                DateTime value = DateTime.Parse(text, CultureInfo.InvariantCulture);
                filters.Add(relation == ">=" ? (SearchFilter)new SearchFilter.IsGreaterThanOrEqualTo(ItemSchema.DateTimeReceived, value) : new SearchFilter.IsLessThanOrEqualTo(ItemSchema.DateTimeReceived, value));
            }
            catch (Exception e)
            {
                Log(2, "ContentGathering::AddtoDateSearchFilter exception: " + e.Message);
                FillError(text, "ERROR", "EWS_FAILED", "EWS", "Date", e.Message);
            }
            return filters;
        }
    }
}
