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

    public abstract class ExchangeCredentials { }

    public class WebCredentials : ExchangeCredentials
    {
        internal readonly string User, Password, Domain;
        public WebCredentials(string username, string password, string domain) { User = username; Password = password; Domain = domain; }
    }

    public class Mailbox
    {
        public string Address { get; }
        public Mailbox(string smtpAddress) { Address = smtpAddress; }
    }

    /// <summary>A well-known folder of a mailbox, or the id that EWS gave a folder.</summary>
    public class FolderId
    {
        internal readonly string Address, Path;
        public FolderId(WellKnownFolderName folderName, Mailbox mailbox)
        {
            Address = mailbox.Address;
            Path = folderName == WellKnownFolderName.Calendar ? "/Calendar" : "";
        }
        public FolderId(string uniqueId)
        {
            string key = Encoding.UTF8.GetString(Convert.FromBase64String(uniqueId));
            Address = key.Substring(0, key.IndexOf(':'));
            Path = key.Substring(key.IndexOf(':') + 1);
        }
        internal FolderId(string address, string path) { Address = address; Path = path; }
        public string UniqueId => Convert.ToBase64String(Encoding.UTF8.GetBytes(Address + ":" + Path));
    }

    public abstract class PropertyDefinitionBase
    {
        internal string Key;
        internal bool FirstClass = true;
    }

    public class PropertyDefinition : PropertyDefinitionBase
    {
        internal PropertyDefinition(string key, bool firstClass = true) { Key = key; FirstClass = firstClass; }
    }

    /// <summary>A MAPI property by tag: 0x0E08 is the folder size, 0x66B5 the folder path.</summary>
    public class ExtendedPropertyDefinition : PropertyDefinitionBase
    {
        public ExtendedPropertyDefinition(int tag, MapiPropertyType type) { Key = "0x" + tag.ToString("X4"); FirstClass = false; }
    }

    public static class FolderSchema
    {
        public static readonly PropertyDefinition DisplayName = new("DisplayName"), TotalCount = new("TotalCount"), UnreadCount = new("UnreadCount");
    }

    public class ItemSchema
    {
        public static readonly PropertyDefinition Subject = new("Subject");
    }

    public class AppointmentSchema : ItemSchema
    {
        public static readonly PropertyDefinition Start = new("Start"), End = new("End"), Organizer = new("Organizer"),
            Location = new("Location"), RequiredAttendees = new("RequiredAttendees", false), OptionalAttendees = new("OptionalAttendees", false);
    }

    public class PropertySet
    {
        private readonly BasePropertySet basePropertySet;
        private readonly List<PropertyDefinitionBase> additional;
        public PropertySet(BasePropertySet basePropertySet, params PropertyDefinitionBase[] additionalProperties)
        {
            this.basePropertySet = basePropertySet;
            additional = additionalProperties.ToList();
        }
        internal bool Has(PropertyDefinitionBase property) =>
            (basePropertySet == BasePropertySet.FirstClassProperties && property.FirstClass) || additional.Any(p => p.Key == property.Key);
    }

    public class ServiceLocalException : Exception { public ServiceLocalException(string message) : base(message) { } }
    public class ServiceObjectPropertyException : ServiceLocalException { public ServiceObjectPropertyException(string message) : base(message) { } }
    public class ServiceRequestException : Exception { public ServiceRequestException(string message) : base(message) { } }
    public class ServiceResponseException : Exception { public ServiceResponseException(string message) : base(message) { } }

    /// <summary>A folder or item: its properties as the server computed them, readable when loaded.</summary>
    public abstract class ServiceObject
    {
        internal readonly Dictionary<string, object> Values = new();
        internal PropertySet Loaded;

        internal T Get<T>(PropertyDefinitionBase property) => Loaded.Has(property)
            ? (T)Values[property.Key]
            : throw new ServiceObjectPropertyException("You must load or assign this property before you can read its value.");

        public bool TryGetProperty<T>(PropertyDefinitionBase property, out T value)
        {
            bool found = Loaded.Has(property) && Values.TryGetValue(property.Key, out object v) && v != null;
            value = found ? (T)Values[property.Key] : default;
            return found;
        }
    }

    public class Folder : ServiceObject
    {
        public FolderId Id { get; internal set; }
        public string DisplayName => Get<string>(FolderSchema.DisplayName);
        public int TotalCount => Get<int>(FolderSchema.TotalCount);
        public int UnreadCount => Get<int>(FolderSchema.UnreadCount);
    }

    public class EmailAddress
    {
        public string Name { get; }
        public string Address { get; }
        internal EmailAddress(string address) { Name = address; Address = address; }
        public override string ToString() => Address;
    }

    public class Attendee : EmailAddress { internal Attendee(string address) : base(address) { } }

    public class AttendeeCollection : Collection<Attendee> { internal AttendeeCollection(IEnumerable<Attendee> attendees) : base(attendees.ToList()) { } }

    public class Item : ServiceObject
    {
        public string Subject => Get<string>(ItemSchema.Subject);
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
        public int PageSize { get; }
        public int Offset { get; set; }
        public PropertySet PropertySet { get; set; } = new PropertySet(BasePropertySet.FirstClassProperties);
        protected PagedView(int pageSize) { PageSize = pageSize; }
    }

    public class FolderView : PagedView
    {
        public FolderTraversal Traversal { get; set; }
        public FolderView(int pageSize) : base(pageSize) { }
    }

    /// <summary>The appointments that overlap the range from StartDate to EndDate.</summary>
    public class CalendarView
    {
        public DateTime StartDate { get; }
        public DateTime EndDate { get; }
        public PropertySet PropertySet { get; set; } = new PropertySet(BasePropertySet.FirstClassProperties);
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
        public ExchangeService(ExchangeVersion requestedServerVersion) { }
        public ExchangeCredentials Credentials { get; set; }
        public Uri Url { get; set; }

        public FindFoldersResults FindFolders(FolderId parentFolderId, FolderView view)
        {
            JsonNode mailbox = Open(parentFolderId);
            string under = parentFolderId.Path + "/";
            List<JsonNode> folders = Nodes(mailbox["Folders"]).Where(f =>
            {
                string path = (string)f["FolderPath"];
                return path.StartsWith(under) && (view.Traversal == FolderTraversal.Deep || !path.Substring(under.Length).Contains('/'));
            }).ToList();
            FindFoldersResults results = new FindFoldersResults();
            foreach (JsonNode f in folders.Skip(view.Offset).Take(view.PageSize))
            {
                List<JsonNode> items = Nodes(f["Items"]);
                string path = (string)f["FolderPath"];
                Folder folder = new Folder { Id = new FolderId((string)mailbox["PrimarySmtpAddress"], path), Loaded = view.PropertySet };
                folder.Values["DisplayName"] = (string)f["Name"];
                folder.Values["TotalCount"] = items.Count;
                folder.Values["UnreadCount"] = items.Count(i => !((bool?)i["IsRead"] ?? false));
                folder.Values["0x0E08"] = items.Sum(i => (long?)i["Size"] ?? 0);
                folder.Values["0x66B5"] = path.Replace('/', '\uFFFE');
                results.Folders.Add(folder);
            }
            results.MoreAvailable = view.Offset + results.Folders.Count < folders.Count;
            results.NextPageOffset = results.MoreAvailable ? view.Offset + results.Folders.Count : null;
            return results;
        }

        public FindItemsResults<Appointment> FindAppointments(FolderId parentFolderId, CalendarView calendarView)
        {
            JsonNode mailbox = Open(parentFolderId);
            FindItemsResults<Appointment> results = new FindItemsResults<Appointment>();
            foreach (JsonNode i in Nodes(Nodes(mailbox["Folders"]).FirstOrDefault(f => (string)f["FolderPath"] == parentFolderId.Path)?["Items"]))
            {
                DateTime start = (DateTime)i["Start"], end = (DateTime)i["End"];
                if (start >= calendarView.EndDate || end <= calendarView.StartDate) continue;
                Appointment appointment = new Appointment { Loaded = calendarView.PropertySet };
                appointment.Values["Subject"] = (string)i["Subject"];
                appointment.Values["Start"] = start;
                appointment.Values["End"] = end;
                appointment.Values["Organizer"] = new EmailAddress((string)i["Organizer"]);
                appointment.Values["RequiredAttendees"] = new AttendeeCollection(Nodes(i["RequiredAttendees"]).Select(a => new Attendee((string)a)));
                appointment.Values["OptionalAttendees"] = new AttendeeCollection(Nodes(i["OptionalAttendees"]).Select(a => new Attendee((string)a)));
                appointment.Values["Location"] = (string)i["Location"];
                results.Items.Add(appointment);
            }
            return results;
        }

        /// <summary>Loads the properties that FindItem does not return, such as attendees.</summary>
        public void LoadPropertiesForItems(IEnumerable<Item> items, PropertySet propertySet)
        {
            foreach (Item item in items) item.Loaded = propertySet;
        }

        private static List<JsonNode> Nodes(JsonNode array) => array == null ? new List<JsonNode>() : array.AsArray().Where(n => n != null).ToList();

        /// <summary>
        /// Reads the data file and makes the checks that EWS makes on each request: the Url, the credentials
        /// against the optional EwsCredentials key, then the mailbox by SMTP address or legacy DN.
        /// </summary>
        private JsonNode Open(FolderId folderId)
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
            return Nodes(data["Mailboxes"]).FirstOrDefault(m =>
                    string.Equals((string)m["PrimarySmtpAddress"], folderId.Address, StringComparison.OrdinalIgnoreCase)
                    || string.Equals((string)m["LegacyExchangeDN"], folderId.Address, StringComparison.OrdinalIgnoreCase))
                ?? throw new ServiceResponseException("The SMTP address has no mailbox associated with it.");
        }
    }

    public abstract class SearchFilter
    {
        public class SearchFilterCollection : SearchFilter
        {
            public LogicalOperator LogicalOperator { get; }
            public List<SearchFilter> Filters { get; }

            public SearchFilterCollection(LogicalOperator logicalOperator, params SearchFilter[] searchFilters)
            {
                LogicalOperator = logicalOperator;
                Filters = new List<SearchFilter>(searchFilters);
            }
        }
    }
}
