// Stand-in for the Google.Apis.Calendar.v3 client library, which no registry here serves: only the
// members that GoogleLib and its example use, on the served Google.Apis, so that requests and batches
// go over HTTP to the real Google URLs as the real library's do.
using System;
using System.Collections.Generic;
using System.Xml;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3
{
    /// <summary>
    /// Unlike the real service, whose requests all carry standard parameters such as fields, key
    /// and quotaUser, the requests here have only the [RequestParameter] properties they declare.
    /// </summary>
    public class CalendarService : BaseClientService
    {
        public CalendarService(Initializer initializer) : base(initializer)
        {
            CalendarList = new CalendarListResource(this);
            Calendars = new CalendarsResource(this);
            Events = new EventsResource(this);
            Colors = new ColorsResource(this);
        }

        public override string Name => "calendar";
        public override string BaseUri => "https://www.googleapis.com/calendar/v3/";
        public override string BasePath => "calendar/v3/";
        public override string BatchUri => "https://www.googleapis.com/batch/calendar/v3";
        public override string BatchPath => "batch/calendar/v3";
        public override IList<string> Features => new string[0];

        /// <summary>
        /// Only the Calendar scope is defined here, as a static field; the real Scope class has
        /// more, such as CalendarReadonly, as constants.
        /// </summary>
        public class Scope
        {
            public static string Calendar = "https://www.googleapis.com/auth/calendar";
        }

        public virtual CalendarListResource CalendarList { get; }
        public virtual CalendarsResource Calendars { get; }
        public virtual EventsResource Events { get; }
        public virtual ColorsResource Colors { get; }
    }

    public class CalendarListResource
    {
        readonly IClientService service;

        public CalendarListResource(IClientService service) { this.service = service; }

        public virtual ListRequest List() => new ListRequest(service);
        public virtual GetRequest Get(string calendarId) => new GetRequest(service, "GET", calendarId);
        public virtual UpdateRequest Update(Data.CalendarListEntry body, string calendarId) => new UpdateRequest(service, body, calendarId);
        public virtual DeleteRequest Delete(string calendarId) => new DeleteRequest(service, calendarId);

        public class ListRequest : StandInRequest<Data.CalendarList>
        {
            public ListRequest(IClientService service) : base(service, "GET", "users/me/calendarList") { }

            [RequestParameter("showHidden", RequestParameterType.Query)]
            public virtual bool? ShowHidden { get; set; }
            [RequestParameter("pageToken", RequestParameterType.Query)]
            public virtual string PageToken { get; set; }
        }

        public class GetRequest : StandInRequest<Data.CalendarListEntry>
        {
            public GetRequest(IClientService service, string httpMethod, string calendarId, object body = null)
                : base(service, httpMethod, "users/me/calendarList/{calendarId}", body) { CalendarId = calendarId; }

            [RequestParameter("calendarId", RequestParameterType.Path)]
            public virtual string CalendarId { get; private set; }
        }

        /// <summary>
        /// This derives from GetRequest here, which the real UpdateRequest does not.
        /// </summary>
        public class UpdateRequest : GetRequest
        {
            public UpdateRequest(IClientService service, Data.CalendarListEntry body, string calendarId) : base(service, "PUT", calendarId, body) { }
        }

        public class DeleteRequest : StandInRequest<string>
        {
            public DeleteRequest(IClientService service, string calendarId)
                : base(service, "DELETE", "users/me/calendarList/{calendarId}") { CalendarId = calendarId; }

            [RequestParameter("calendarId", RequestParameterType.Path)]
            public virtual string CalendarId { get; private set; }
        }
    }

    public class CalendarsResource
    {
        readonly IClientService service;

        public CalendarsResource(IClientService service) { this.service = service; }

        public virtual InsertRequest Insert(Data.Calendar body) => new InsertRequest(service, body);

        public class InsertRequest : StandInRequest<Data.Calendar>
        {
            public InsertRequest(IClientService service, Data.Calendar body) : base(service, "POST", "calendars", body) { }
        }
    }

    public class EventsResource
    {
        readonly IClientService service;

        public EventsResource(IClientService service) { this.service = service; }

        public virtual ListRequest List(string calendarId) => new ListRequest(service, calendarId);
        public virtual UpdateRequest Update(Data.Event body, string calendarId, string eventId) => new UpdateRequest(service, body, calendarId, eventId);
        public virtual InsertRequest Insert(Data.Event body, string calendarId) => new InsertRequest(service, body, calendarId);
        public virtual ImportRequest Import(Data.Event body, string calendarId) => new ImportRequest(service, body, calendarId);
        public virtual DeleteRequest Delete(string calendarId, string eventId) => new DeleteRequest(service, calendarId, eventId);

        /// <summary>
        /// Only these query parameters exist here; the real ListRequest also has ones such as
        /// TimeMin, TimeMax, MaxResults, OrderBy and Q.
        /// </summary>
        public class ListRequest : StandInRequest<Data.Events>
        {
            public ListRequest(IClientService service, string calendarId)
                : base(service, "GET", "calendars/{calendarId}/events") { CalendarId = calendarId; }

            [RequestParameter("calendarId", RequestParameterType.Path)]
            public virtual string CalendarId { get; private set; }
            [RequestParameter("showDeleted", RequestParameterType.Query)]
            public virtual bool? ShowDeleted { get; set; }
            [RequestParameter("maxAttendees", RequestParameterType.Query)]
            public virtual int? MaxAttendees { get; set; }
            [RequestParameter("showHiddenInvitations", RequestParameterType.Query)]
            public virtual bool? ShowHiddenInvitations { get; set; }
            [RequestParameter("singleEvents", RequestParameterType.Query)]
            public virtual bool? SingleEvents { get; set; }
            [RequestParameter("syncToken", RequestParameterType.Query)]
            public virtual string SyncToken { get; set; }
            [RequestParameter("pageToken", RequestParameterType.Query)]
            public virtual string PageToken { get; set; }
            [RequestParameter("updatedMin", RequestParameterType.Query)]
            public virtual DateTime? UpdatedMin { get; set; }
        }

        public class InsertRequest : StandInRequest<Data.Event>
        {
            public InsertRequest(IClientService service, Data.Event body, string calendarId)
                : base(service, "POST", "calendars/{calendarId}/events", body) { CalendarId = calendarId; }

            [RequestParameter("calendarId", RequestParameterType.Path)]
            public virtual string CalendarId { get; private set; }
            [RequestParameter("sendNotifications", RequestParameterType.Query)]
            public virtual bool? SendNotifications { get; set; }
        }

        public class ImportRequest : StandInRequest<Data.Event>
        {
            public ImportRequest(IClientService service, Data.Event body, string calendarId)
                : base(service, "POST", "calendars/{calendarId}/events/import", body) { CalendarId = calendarId; }

            [RequestParameter("calendarId", RequestParameterType.Path)]
            public virtual string CalendarId { get; private set; }
        }

        public class UpdateRequest : StandInRequest<Data.Event>
        {
            public UpdateRequest(IClientService service, Data.Event body, string calendarId, string eventId, string httpMethod = "PUT")
                : base(service, httpMethod, "calendars/{calendarId}/events/{eventId}", body)
            {
                CalendarId = calendarId;
                EventId = eventId;
            }

            [RequestParameter("calendarId", RequestParameterType.Path)]
            public virtual string CalendarId { get; private set; }
            [RequestParameter("eventId", RequestParameterType.Path)]
            public virtual string EventId { get; private set; }
            [RequestParameter("sendNotifications", RequestParameterType.Query)]
            public virtual bool? SendNotifications { get; set; }
        }

        /// <summary>
        /// DeleteRequest derives from UpdateRequest here, with a null body and DELETE, so any type
        /// check takes it for an UpdateRequest; in the real library it is a request type of its
        /// own.
        /// </summary>
        public class DeleteRequest : UpdateRequest
        {
            public DeleteRequest(IClientService service, string calendarId, string eventId) : base(service, null, calendarId, eventId, "DELETE") { }
        }
    }

    public class ColorsResource
    {
        readonly IClientService service;

        public ColorsResource(IClientService service) { this.service = service; }

        public virtual GetRequest Get() => new GetRequest(service);

        public class GetRequest : StandInRequest<Data.Colors>
        {
            public GetRequest(IClientService service) : base(service, "GET", "colors") { }
        }
    }
}

namespace Google.Apis.Calendar.v3.Data
{
    /// <summary>
    /// The real Event has many more properties, such as Description, Location, Attendees, ColorId
    /// and Reminders; here those fields of a reply are dropped when it is read, so an event read
    /// and then sent back by an update goes without them.
    /// </summary>
    public class Event
    {
        [JsonProperty("id")]
        public virtual string Id { get; set; }
        [JsonProperty("summary")]
        public virtual string Summary { get; set; }
        [JsonProperty("status")]
        public virtual string Status { get; set; }
        [JsonProperty("visibility")]
        public virtual string Visibility { get; set; }
        [JsonProperty("iCalUID")]
        public virtual string ICalUID { get; set; }
        [JsonProperty("recurringEventId")]
        public virtual string RecurringEventId { get; set; }
        [JsonProperty("recurrence")]
        public virtual IList<string> Recurrence { get; set; }
        [JsonProperty("start")]
        public virtual EventDateTime Start { get; set; }
        [JsonProperty("end")]
        public virtual EventDateTime End { get; set; }
        [JsonProperty("created")]
        public virtual DateTime? Created { get; set; }
        [JsonProperty("updated")]
        public virtual DateTime? Updated { get; set; }
    }

    public class EventDateTime
    {
        /// <summary>The date of an all-day event, "yyyy-mm-dd".</summary>
        [JsonProperty("date")]
        public virtual string Date { get; set; }
        /// <summary>The RFC 3339 text of a timed event's start or end.</summary>
        [JsonProperty("dateTime")]
        public virtual string DateTimeRaw { get; set; }
        /// <summary>DateTimeRaw read as a DateTime, keeping its kind.</summary>
        [JsonIgnore]
        public virtual DateTime? DateTime
        {
            get { return DateTimeRaw == null ? (DateTime?)null : XmlConvert.ToDateTime(DateTimeRaw, XmlDateTimeSerializationMode.RoundtripKind); }
            set { DateTimeRaw = value == null ? null : XmlConvert.ToString(value.Value, XmlDateTimeSerializationMode.RoundtripKind); }
        }
        [JsonProperty("timeZone")]
        public virtual string TimeZone { get; set; }
    }

    public class Events
    {
        [JsonProperty("items")]
        public virtual IList<Event> Items { get; set; }
        [JsonProperty("nextPageToken")]
        public virtual string NextPageToken { get; set; }
        [JsonProperty("nextSyncToken")]
        public virtual string NextSyncToken { get; set; }
    }

    /// <summary>
    /// There is no NextSyncToken here, unlike the real CalendarList.
    /// </summary>
    public class CalendarList
    {
        [JsonProperty("items")]
        public virtual IList<CalendarListEntry> Items { get; set; }
        [JsonProperty("nextPageToken")]
        public virtual string NextPageToken { get; set; }
    }

    /// <summary>
    /// The real entry also has properties such as BackgroundColor, AccessRole and Primary, which
    /// replies lose here.
    /// </summary>
    public class CalendarListEntry
    {
        [JsonProperty("id")]
        public virtual string Id { get; set; }
        [JsonProperty("summary")]
        public virtual string Summary { get; set; }
        [JsonProperty("timeZone")]
        public virtual string TimeZone { get; set; }
    }

    public class Calendar
    {
        [JsonProperty("id")]
        public virtual string Id { get; set; }
        [JsonProperty("summary")]
        public virtual string Summary { get; set; }
        [JsonProperty("timeZone")]
        public virtual string TimeZone { get; set; }
    }

    public class Colors
    {
        /// <summary>The palette of event colours, by colour id.</summary>
        [JsonProperty("event")]
        public virtual IDictionary<string, ColorDefinition> Event__ { get; set; }
    }

    public class ColorDefinition
    {
        [JsonProperty("background")]
        public virtual string Background { get; set; }
        [JsonProperty("foreground")]
        public virtual string Foreground { get; set; }
    }
}
