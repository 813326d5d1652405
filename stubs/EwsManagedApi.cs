// Stand-in for the EWS Managed API (Microsoft.Exchange.WebServices.Data), which no registry
// serves here: only the members that the EwsData classes call. ExchangeService answers each
// request from the JSON file that EXCHANGE_STANDIN_DATA names, read afresh: the mailboxes'
// folders, items and calendars (the file's shape is defined at the top of the Exchange stand-in
// module's .psm1). Views, traversal, search filters and paging are applied to that data; wrong
// credentials and unknown mailboxes fail as EWS does.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion { Exchange2007_SP1, Exchange2010_SP1 }
    public enum WellKnownFolderName { MsgFolderRoot, Calendar }
    public enum FolderTraversal { Shallow, Deep }
    public enum BasePropertySet { IdOnly, FirstClassProperties }
    public enum MapiPropertyType { Long, String }
    public enum LogicalOperator { And, Or }
    public enum IdFormat { EwsId, HexEntryId }

    public abstract class ExchangeCredentials { }

    public class WebCredentials : ExchangeCredentials
    {
        internal readonly string User, Password, Domain;
        public WebCredentials(string username, string password, string domain) { User = username; Password = password; Domain = domain; }
    }

    public class Mailbox
    {
        internal readonly string Address;
        public Mailbox(string smtpAddress) { Address = smtpAddress; }
    }

    /// <summary>
    /// A well-known folder of a mailbox, or the id that EWS gave a folder: here "address:path"
    /// (for a public folder ":" and its EntryID), base64-encoded.
    /// </summary>
    public class FolderId
    {
        internal readonly string Address, Path;
        public FolderId(WellKnownFolderName folderName, Mailbox mailbox) : this(mailbox.Address, folderName == WellKnownFolderName.Calendar ? "/Calendar" : "") { }
        /// <summary>
        /// This stub decodes the id as base64 of address:path and splits it at the first colon. An
        /// id it did not make throws FormatException or IndexOutOfRangeException. The EWS Managed
        /// API keeps the string unparsed.
        /// </summary>
        public FolderId(string uniqueId) : this(Encoding.UTF8.GetString(Convert.FromBase64String(uniqueId)).Split(':', 2)) { }
        private FolderId(string[] key) : this(key[0], key[1]) { }
        internal FolderId(string address, string path) { Address = address; Path = path; }
        public string UniqueId => Convert.ToBase64String(Encoding.UTF8.GetBytes(Address + ":" + Path));
    }

    public class ItemId
    {
        public string UniqueId { get; internal init; }
    }

    public class AlternatePublicFolderId
    {
        public string FolderId { get; }
        /// <summary>
        /// The format is dropped here. The EWS Managed API keeps it as the id's Format.
        /// </summary>
        public AlternatePublicFolderId(IdFormat format, string folderId) { FolderId = folderId; }
    }

    /// <summary>FirstClass properties come with FindFolders/FindItems; the others need loading.</summary>
    public class PropertyDefinitionBase
    {
        internal string Key;
        internal bool FirstClass;
    }

    public class PropertyDefinition : PropertyDefinitionBase
    {
        internal PropertyDefinition(string key, bool firstClass = true) { Key = key; FirstClass = firstClass; }
    }

    /// <summary>A MAPI property by tag: 0x0E08 is the folder size, 0x66B5 the folder path.</summary>
    public class ExtendedPropertyDefinition : PropertyDefinitionBase
    {
        /// <summary>
        /// The MAPI type is ignored, and the key is the tag in four hex digits: 0x0E08 becomes
        /// "0x0E08". The EWS Managed API keeps both tag and type.
        /// </summary>
        public ExtendedPropertyDefinition(int tag, MapiPropertyType type) { Key = "0x" + tag.ToString("X4"); }
    }

    public static class FolderSchema
    {
        public static readonly PropertyDefinition DisplayName = new("DisplayName"), TotalCount = new("TotalCount"), UnreadCount = new("UnreadCount");
    }

    public class ItemSchema
    {
        public static readonly PropertyDefinition Subject = new("Subject"), ItemClass = new("ItemClass"), Size = new("Size"),
            DateTimeReceived = new("DateTimeReceived"), DateTimeSent = new("DateTimeSent"), HasAttachments = new("HasAttachments"),
            Body = new("Body", false), Attachments = new("Attachments", false);
    }

    public class EmailMessageSchema : ItemSchema
    {
        public static readonly PropertyDefinition From = new("From"), InternetMessageId = new("InternetMessageId"), InReplyTo = new("InReplyTo"),
            ReceivedBy = new("ReceivedBy"), ToRecipients = new("ToRecipients", false);
    }

    public class AppointmentSchema : ItemSchema
    {
        public static readonly PropertyDefinition Start = new("Start"), End = new("End"), Organizer = new("Organizer"), Location = new("Location"),
            RequiredAttendees = new("RequiredAttendees", false), OptionalAttendees = new("OptionalAttendees", false);
    }

    public class PropertySet
    {
        private readonly bool firstClass;
        private readonly PropertyDefinitionBase[] additional;
        public PropertySet(BasePropertySet basePropertySet, params PropertyDefinitionBase[] additionalProperties)
        {
            firstClass = basePropertySet == BasePropertySet.FirstClassProperties;
            additional = additionalProperties;
        }
        internal bool Has(PropertyDefinitionBase property) => (firstClass && property.FirstClass) || additional.Any(p => p.Key == property.Key);
    }

    public class ServiceLocalException : Exception { public ServiceLocalException(string message) : base(message) { } }
    public class ServiceObjectPropertyException : ServiceLocalException { public ServiceObjectPropertyException(string message) : base(message) { } }
    public class ServiceRequestException : Exception { public ServiceRequestException(string message) : base(message) { } }
    public class ServiceResponseException : Exception { public ServiceResponseException(string message) : base(message) { } }

    /// <summary>A folder or item: the properties that the server computed, readable once loaded.</summary>
    public abstract class ServiceObject
    {
        internal readonly Dictionary<string, object> Values = new();
        internal PropertySet Loaded;

        internal T Get<T>(PropertyDefinitionBase property) => Loaded.Has(property) ? (T)Values[property.Key]
            : throw new ServiceObjectPropertyException("You must load or assign this property before you can read its value.");

        public bool TryGetProperty<T>(PropertyDefinitionBase property, out T value)
        {
            bool found = Loaded.Has(property) && Values.GetValueOrDefault(property.Key) is T;
            value = found ? (T)Values[property.Key] : default;
            return found;
        }
    }

    public class Folder : ServiceObject
    {
        public FolderId Id { get; internal init; }
        public string DisplayName => Get<string>(FolderSchema.DisplayName);
        public int TotalCount => Get<int>(FolderSchema.TotalCount);
        public int UnreadCount => Get<int>(FolderSchema.UnreadCount);
        public static Folder Bind(ExchangeService service, FolderId id) => service.BindFolder(id);
    }

    public class EmailAddress
    {
        public string Address { get; internal init; }
    }

    public class Attendee : EmailAddress { }
    public class AttendeeCollection : Collection<Attendee> { internal AttendeeCollection(IList<Attendee> list) : base(list) { } }
    public class EmailAddressCollection : Collection<EmailAddress> { internal EmailAddressCollection(IList<EmailAddress> list) : base(list) { } }

    public class Attachment
    {
        public string Name { get; internal init; }
        public int Size { get; internal init; }
    }

    public class AttachmentCollection : Collection<Attachment> { internal AttachmentCollection(IList<Attachment> list) : base(list) { } }

    public class Item : ServiceObject
    {
        public ItemId Id { get; internal init; }
        public string Subject => Get<string>(ItemSchema.Subject);
        public string ItemClass => Get<string>(ItemSchema.ItemClass);
        public int Size => Get<int>(ItemSchema.Size);
        public DateTime DateTimeReceived => Get<DateTime>(ItemSchema.DateTimeReceived);
        public DateTime DateTimeSent => Get<DateTime>(ItemSchema.DateTimeSent);
        public AttachmentCollection Attachments => Get<AttachmentCollection>(ItemSchema.Attachments);
    }

    public class EmailMessage : Item
    {
        public EmailAddress From => Get<EmailAddress>(EmailMessageSchema.From);
        public EmailAddressCollection ToRecipients => Get<EmailAddressCollection>(EmailMessageSchema.ToRecipients);
        public string InternetMessageId => Get<string>(EmailMessageSchema.InternetMessageId);
        public string InReplyTo => Get<string>(EmailMessageSchema.InReplyTo);
        public EmailAddress ReceivedBy => Get<EmailAddress>(EmailMessageSchema.ReceivedBy);
    }

    public class Appointment : Item
    {
        public DateTime Start => Get<DateTime>(AppointmentSchema.Start);
        public DateTime End => Get<DateTime>(AppointmentSchema.End);
        public EmailAddress Organizer => Get<EmailAddress>(AppointmentSchema.Organizer);
        public AttendeeCollection RequiredAttendees => Get<AttendeeCollection>(AppointmentSchema.RequiredAttendees);
        public AttendeeCollection OptionalAttendees => Get<AttendeeCollection>(AppointmentSchema.OptionalAttendees);
        public string Location => Get<string>(AppointmentSchema.Location);
    }

    public abstract class PagedView
    {
        internal readonly int PageSize;
        public int Offset { get; set; }
        public PropertySet PropertySet { get; set; } = new PropertySet(BasePropertySet.FirstClassProperties);
        protected PagedView(int pageSize) { PageSize = pageSize; }
    }

    public class FolderView : PagedView
    {
        public FolderTraversal Traversal { get; set; }
        public FolderView(int pageSize) : base(pageSize) { }
    }

    public class ItemView : PagedView { public ItemView(int pageSize) : base(pageSize) { } }

    /// <summary>The appointments that overlap the range from startDate to endDate.</summary>
    public class CalendarView
    {
        internal readonly DateTime StartDate, EndDate;
        public CalendarView(DateTime startDate, DateTime endDate) { StartDate = startDate; EndDate = endDate; }
    }

    public class FindFoldersResults
    {
        public Collection<Folder> Folders { get; } = new();
        public bool MoreAvailable { get; internal set; }
        public int? NextPageOffset { get; internal set; }
    }

    public class FindItemsResults<T> where T : Item
    {
        public Collection<T> Items { get; } = new();
        public bool MoreAvailable { get; internal set; }
        public int? NextPageOffset { get; internal set; }
    }

    public class ExchangeService
    {
        /// <summary>
        /// The requested version is ignored here. The EWS Managed API keeps it and sends it as the
        /// server version of each request.
        /// </summary>
        public ExchangeService(ExchangeVersion requestedServerVersion) { }
        public ExchangeCredentials Credentials { get; set; }
        public Uri Url { get; set; }

        public FindFoldersResults FindFolders(FolderId parentFolderId, SearchFilter searchFilter, FolderView view)
        {
            JsonNode mailbox = Mailbox(Open(), parentFolderId.Address);
            string under = parentFolderId.Path + "/";
            List<Folder> folders = Nodes(mailbox["Folders"])
                .Where(f => ((string)f["FolderPath"]).StartsWith(under) && (view.Traversal == FolderTraversal.Deep || !((string)f["FolderPath"]).Substring(under.Length).Contains('/')))
                .Select(f => MakeFolder(f, new FolderId((string)mailbox["PrimarySmtpAddress"], (string)f["FolderPath"]), view.PropertySet))
                .Where(f => searchFilter == null || searchFilter.Matches(f)).ToList();
            FindFoldersResults results = new FindFoldersResults();
            (results.MoreAvailable, results.NextPageOffset) = Page(folders, view, results.Folders);
            return results;
        }

        public FindItemsResults<Item> FindItems(FolderId parentFolderId, SearchFilter searchFilter, ItemView view)
        {
            FindItemsResults<Item> results = new FindItemsResults<Item>();
            (results.MoreAvailable, results.NextPageOffset) = Page(Items(parentFolderId, view.PropertySet).Where(i => searchFilter == null || searchFilter.Matches(i)).ToList(), view, results.Items);
            return results;
        }

        public FindItemsResults<Appointment> FindAppointments(FolderId parentFolderId, CalendarView calendarView)
        {
            FindItemsResults<Appointment> results = new FindItemsResults<Appointment>();
            foreach (Appointment a in Items(parentFolderId, new PropertySet(BasePropertySet.FirstClassProperties)).OfType<Appointment>())
            {
                if (a.Start < calendarView.EndDate && a.End > calendarView.StartDate) results.Items.Add(a);
            }
            return results;
        }

        /// <summary>Loads the properties that FindItems does not return, such as attachments.</summary>
        public void LoadPropertiesForItems(IEnumerable<Item> items, PropertySet propertySet)
        {
            // No request is made here. Each item's loaded set is replaced by propertySet, so only
            // its properties are readable afterwards. The EWS Managed API fetches them from the
            // server with a GetItem request.
            foreach (Item item in items) item.Loaded = propertySet;
        }

        /// <summary>A public folder's HexEntryId (its EntryID in the data) as an EwsId.</summary>
        public AlternatePublicFolderId ConvertId(AlternatePublicFolderId id, IdFormat destinationFormat)
        {
            // No server conversion happens here. The EntryID is only checked to exist, and the
            // returned id encodes ":" plus that EntryID, whatever the destination format.
            PublicFolder(Open(), id.FolderId);
            return new AlternatePublicFolderId(destinationFormat, new FolderId("", id.FolderId).UniqueId);
        }

        internal Folder BindFolder(FolderId id) => MakeFolder(Folder(Open(), id), id, new PropertySet(BasePropertySet.FirstClassProperties));

        private static (bool, int?) Page<T>(List<T> all, PagedView view, Collection<T> page)
        {
            foreach (T o in all.Skip(view.Offset).Take(view.PageSize)) page.Add(o);
            bool more = view.Offset + page.Count < all.Count;
            return (more, more ? view.Offset + page.Count : null);
        }

        private static Folder MakeFolder(JsonNode f, FolderId id, PropertySet loaded)
        {
            List<JsonNode> items = Nodes(f["Items"]);
            Folder folder = new Folder { Id = id, Loaded = loaded };
            folder.Values["DisplayName"] = (string)f["Name"];
            folder.Values["TotalCount"] = items.Count;
            folder.Values["UnreadCount"] = items.Count(i => !((bool?)i["IsRead"] ?? false));
            folder.Values["0x0E08"] = items.Sum(i => (long?)i["Size"] ?? 0);
            folder.Values["0x66B5"] = ((string)f["FolderPath"])?.Replace('/', '\uFFFE');
            return folder;
        }

        /// <summary>The items of a mailbox folder or public folder, each with every property computed.</summary>
        private List<Item> Items(FolderId folderId, PropertySet loaded)
        {
            List<JsonNode> nodes = Nodes(Folder(Open(), folderId)["Items"]);
            List<Item> items = new List<Item>();
            for (int n = 0; n < nodes.Count; n++)
            {
                JsonNode i = nodes[n];
                string itemClass = (string)i["ItemClass"] ?? (folderId.Path == "/Calendar" ? "IPM.Appointment" : "IPM.Note");
                ItemId id = new ItemId { UniqueId = Convert.ToBase64String(Encoding.UTF8.GetBytes(folderId.Address + ":" + folderId.Path + "#" + n)) };
                Item item = itemClass.StartsWith("IPM.Appointment") ? new Appointment { Id = id, Loaded = loaded } : new EmailMessage { Id = id, Loaded = loaded };
                DateTime? received = Date(i["DateTimeReceived"]) ?? Date(i["DateTimeSent"]);
                List<Attachment> attachments = Nodes(i["Attachments"]).Select(a => new Attachment { Name = (string)a["Name"], Size = (int?)a["Size"] ?? 0 }).ToList();
                foreach (string key in new[] { "Subject", "Body", "InternetMessageId", "InReplyTo", "Location" }) item.Values[key] = (string)i[key];
                foreach (string key in new[] { "From", "ReceivedBy", "Organizer" }) item.Values[key] = i[key] == null ? null : new EmailAddress { Address = (string)i[key] };
                foreach (string key in new[] { "RequiredAttendees", "OptionalAttendees" }) item.Values[key] = new AttendeeCollection(Nodes(i[key]).Select(a => new Attendee { Address = (string)a }).ToList());
                item.Values["ToRecipients"] = new EmailAddressCollection(Nodes(i["To"]).Select(a => new EmailAddress { Address = (string)a }).ToList());
                item.Values["ItemClass"] = itemClass;
                item.Values["Size"] = (int?)i["Size"] ?? 0;
                item.Values["DateTimeReceived"] = received ?? DateTime.MinValue;
                item.Values["DateTimeSent"] = Date(i["DateTimeSent"]) ?? received ?? DateTime.MinValue;
                item.Values["Start"] = Date(i["Start"]) ?? DateTime.MinValue;
                item.Values["End"] = Date(i["End"]) ?? DateTime.MinValue;
                item.Values["HasAttachments"] = attachments.Count > 0;
                item.Values["Attachments"] = new AttachmentCollection(attachments);
                items.Add(item);
            }
            return items;
        }

        private static List<JsonNode> Nodes(JsonNode array) => array == null ? new List<JsonNode>() : array.AsArray().Where(n => n != null).ToList();
        private static DateTime? Date(JsonNode value) => value == null ? null : (DateTime)value;

        private static JsonNode Folder(JsonNode data, FolderId id) => id.Address == "" ? PublicFolder(data, id.Path)
            : Nodes(Mailbox(data, id.Address)["Folders"]).FirstOrDefault(f => (string)f["FolderPath"] == id.Path)
              ?? throw new ServiceResponseException("The specified folder could not be found in the store.");

        private static JsonNode PublicFolder(JsonNode data, string entryId) =>
            Nodes(data["PublicFolders"]).FirstOrDefault(f => string.Equals((string)f["EntryID"], entryId, StringComparison.OrdinalIgnoreCase))
            ?? throw new ServiceResponseException("The specified object was not found in the store.");

        private static JsonNode Mailbox(JsonNode data, string address) =>
            Nodes(data["Mailboxes"]).FirstOrDefault(m => string.Equals((string)m["PrimarySmtpAddress"], address, StringComparison.OrdinalIgnoreCase)
                || string.Equals((string)m["LegacyExchangeDN"], address, StringComparison.OrdinalIgnoreCase))
            ?? throw new ServiceResponseException("The SMTP address has no mailbox associated with it.");

        /// <summary>
        /// Reads the data file and makes the checks that EWS makes on each request: the Url, and the
        /// credentials against the optional EwsCredentials key.
        /// </summary>
        private JsonNode Open()
        {
            if (Url == null) throw new ServiceLocalException("The Url property on the ExchangeService object must be set.");
            JsonNode data = JsonNode.Parse(File.ReadAllText(Environment.GetEnvironmentVariable("EXCHANGE_STANDIN_DATA")));
            JsonNode valid = data["EwsCredentials"];
            WebCredentials given = Credentials as WebCredentials;
            if (valid != null && (given == null || given.User != (string)valid["UserName"] || given.Password != (string)valid["Password"]
                || !string.Equals(given.Domain ?? "", (string)valid["Domain"] ?? "", StringComparison.OrdinalIgnoreCase)))
            {
                throw new ServiceRequestException("The request failed. The remote server returned an error: (401) Unauthorized.");
            }
            return data;
        }
    }

    /// <summary>
    /// Restrictions, evaluated over the properties that the server holds: strings compare ignoring
    /// case, a missing property matches no comparison, and an empty collection restricts nothing.
    /// </summary>
    public abstract class SearchFilter
    {
        private readonly PropertyDefinitionBase property;
        private readonly object value;
        private SearchFilter() { }
        private SearchFilter(PropertyDefinitionBase property, object value) { this.property = property; this.value = value; }

        internal abstract bool Matches(ServiceObject o);

        private int? Compare(ServiceObject o) => o.Values.GetValueOrDefault(property.Key) switch
        {
            null => null,
            DateTime d => d.CompareTo(Convert.ToDateTime(value)),
            string s => string.Compare(s, Convert.ToString(value), StringComparison.OrdinalIgnoreCase),
            bool b => b == Convert.ToBoolean(value) ? 0 : null,
            object held => Convert.ToDouble(held).CompareTo(Convert.ToDouble(value)),
        };

        public class IsEqualTo : SearchFilter
        {
            public IsEqualTo(PropertyDefinitionBase propertyDefinition, object value) : base(propertyDefinition, value) { }
            internal override bool Matches(ServiceObject o) => Compare(o) == 0;
        }

        public class IsGreaterThanOrEqualTo : SearchFilter
        {
            public IsGreaterThanOrEqualTo(PropertyDefinitionBase propertyDefinition, object value) : base(propertyDefinition, value) { }
            internal override bool Matches(ServiceObject o) => Compare(o) >= 0;
        }

        public class IsLessThanOrEqualTo : SearchFilter
        {
            public IsLessThanOrEqualTo(PropertyDefinitionBase propertyDefinition, object value) : base(propertyDefinition, value) { }
            internal override bool Matches(ServiceObject o) => Compare(o) <= 0;
        }

        public class ContainsSubstring : SearchFilter
        {
            public ContainsSubstring(PropertyDefinitionBase propertyDefinition, string value) : base(propertyDefinition, value) { }
            internal override bool Matches(ServiceObject o) => o.Values.GetValueOrDefault(property.Key) is string s && s.Contains((string)value, StringComparison.OrdinalIgnoreCase);
        }

        public class SearchFilterCollection : SearchFilter
        {
            public LogicalOperator LogicalOperator { get; }
            public List<SearchFilter> Filters { get; }

            public SearchFilterCollection(LogicalOperator logicalOperator, params SearchFilter[] searchFilters)
            {
                LogicalOperator = logicalOperator;
                Filters = new List<SearchFilter>(searchFilters);
            }

            internal override bool Matches(ServiceObject o) => Filters.Count == 0
                || (LogicalOperator == LogicalOperator.And ? Filters.All(f => f.Matches(o)) : Filters.Any(f => f.Matches(o)));
        }
    }
}
