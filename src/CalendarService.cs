/*
 * Wraps the Google Calendar v3 API behind a local JSON object cache, where events are grouped by
 * calendar id and calendar list entries and sync state sit in their own groups. A caller creates
 * an instance with CreateInstance and calls Initialize to get an OAuth user credential held in a
 * file data store. RefreshCache then pulls the calendar list and the changed events, using a sync
 * token saved per calendar inside a SyncState object. Event reads such as GetEvents and FindEvent
 * filter the cached objects, and OccursWithin steps through simple recurrence rules to test
 * whether a series falls in a date range. Inserts, updates and deletes go out in batches of up to
 * fifty requests, and each successful response updates or removes the matching cache entry.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Auth.OAuth2;
using Microsoft.Win32;
using Google.Apis.Util.Store;
using System.Threading;
using Google.Apis.Auth.OAuth2.Flows;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2.Responses;
using System.Net.Http;
using ObjectCache;
using System.IO;
using Google.Apis.Util;
using Google.Apis;
using Google.Apis.Requests;
using System.Text.RegularExpressions;
using System.Net;
using System.Collections.Specialized;
using System.Globalization;
using System.Reflection;
using System.Net.Http.Headers;

namespace GoogleLib.Service
{
    public partial class CalendarService : IDisposable
    {
        /// <summary>
        /// Set only by Initialize after authorization succeeds; every method that builds a Calendar
        /// API service passes it in, so Initialize must run first, and only Authenticate checks for
        /// null.
        /// </summary>
        BaseClientService.Initializer _authenticator;
        /// <summary>
        /// The last argument of each cache call is the group: events go under their calendar id,
        /// calendar list entries under "#calendarlist" and the sync state under "#sync".
        /// </summary>
        JsonObjectCache _cache;
        string _userName;
        
        FileDataStore _dataStore;
        string _userNameKey;

        public System.Net.IWebProxy Proxy { get; set; }
        public AuthMode AuthMode { get; set; }

        /// <summary>
        /// Receives a running count of the events processed, starting at 0; the count restarts for
        /// each calendar because _GetEvents keeps its own counter.
        /// </summary>
        public delegate void RefreshStatus(long count);

        public void ResetCache()
        {
            _cache.ResetCache();
        }

        /// <summary>
        /// Removes the cache directory and everything beneath it from disk, and does nothing when
        /// the directory is absent.
        /// </summary>
        public void FlushCache()
        {
            if (Directory.Exists(_cache.CacheDir))
                Directory.Delete(_cache.CacheDir, true);
        }

        /// <summary>
        /// The cache lives in cacheDir\Cache\Google\&lt;userName&gt;, so each user has a separate
        /// cache; a null user name becomes empty, so Path.Combine gets no null and the cache sits
        /// directly in Cache\Google.
        /// </summary>
        public static CalendarService CreateInstance(string cacheDir, string userName, string appName = "gSyncit", bool fipsComplaint = false)
        {
            if (userName == null)
                userName = "";

            return new CalendarService(new JsonObjectCache(Path.Combine(cacheDir,@"Cache\Google", userName), JsonObjectCache.CacheMode.MultiFile, "cache") { fipsCompliance = fipsComplaint }, appName);
        }
        /// <summary>
        /// Sets the default authorization mode and makes the cache store JSON; Initialize later
        /// replaces the data store made here with one built from its own appName.
        /// </summary>
        private CalendarService(JsonObjectCache cache, string appName = "gSyncit")
        {
            this.AuthMode = AuthMode.InternetExplorer;

            this._cache = cache;
            this._cache.ObjectType = JsonObjectCache.CacheObjectType.Json;
            this._dataStore = new FileDataStore(appName);
        }
        /// <summary>
        /// Runs the OAuth sign-in synchronously. A null credential returns without setting
        /// _authenticator. Any failure becomes AuthorizationFailed; for an AggregateException,
        /// which comes from the blocking wait, the first inner message is used because the outer
        /// one only says that errors occurred.
        /// </summary>
        public void Initialize(string userName, string appName = "gSyncit")
        {
            this._userName = userName;
            this._userNameKey = userName + "@Google.Api.Calendars";
            this._dataStore = new FileDataStore(appName);

            var clientSecrets = new ClientSecrets
            {
                ClientId = KeyChain.ClientID,
                ClientSecret = KeyChain.SecretKey
            };

            // A null factory leaves both the sign-in flow and the service on their default HTTP client.
            var httpClientFactory = this.Proxy == null ? null : Google.Apis.Http.HttpClientFactory.ForProxy(this.Proxy);
            UserCredential credential;
            try
            {
                // The plain user name goes to the code receiver, while the composed key is the id
                // under which the flow loads and saves the token in _dataStore.
                credential = AuthorizeAsyncCore(clientSecrets, new[] { Google.Apis.Calendar.v3.CalendarService.Scope.Calendar }, _userName, _userNameKey, CancellationToken.None, this.AuthMode, _dataStore, httpClientFactory);

                if (credential == null)
                    return;
            }
            catch (AggregateException ex)
            {
                throw new AuthorizationFailed(ex.InnerExceptions[0].Message);
            }
            catch (Exception ex)
            {
                throw new AuthorizationFailed(ex.Message);
            }
           
            // The API service is built with the same proxy factory as the sign-in flow, so both
            // use the same HTTP route.
            this._authenticator = new BaseClientService.Initializer
            {
                HttpClientInitializer = credential,
                HttpClientFactory = httpClientFactory,
                ApplicationName = "gSyncit"
            };
        }
        
        /// <summary>
        /// AuthorizationCodeInstalledApp first looks for a stored token under user and refreshes it
        /// if needed. Interactive sign-in, with NativeServiceCodeReceiver taking the code in the
        /// given AuthMode, starts only when no usable token exists. The call blocks on Wait, so any
        /// error reaches the caller wrapped in an AggregateException.
        /// </summary>
        static UserCredential AuthorizeAsyncCore(ClientSecrets clientSecrets, IEnumerable<string> scopes, string email, string user, CancellationToken taskCancellationToken, AuthMode authMode, IDataStore dataStore = null, Google.Apis.Http.IHttpClientFactory httpClientFactory = null)
        {
            var initializer = new GoogleAuthorizationCodeFlow.Initializer
            {
                ClientSecrets = clientSecrets,
                Scopes = scopes,
                DataStore = dataStore,
                HttpClientFactory = httpClientFactory
            };

            var codeReceiver = new NativeServiceCodeReceiver() { Username = email, AuthMode = authMode };
            var flow = new GoogleAuthorizationCodeFlow(initializer);
            var broker = new AuthorizationCodeInstalledApp(flow, codeReceiver);

            var task = broker.AuthorizeAsync(user, taskCancellationToken);
            task.Wait();
            return task.Result;
        }

        /// <summary>
        /// Deletes the stored token, so the next Initialize has to sign in again; the call blocks
        /// until the store finishes.
        /// </summary>
        public void Unauthorize(string userName)
        {
            _dataStore.DeleteAsync<TokenResponse>(userName + "@Google.Api.Calendars").Wait();
        }

        /// <summary>
        /// Only checks that a token is stored for the user; it does not ask the server whether the
        /// token is still valid. An empty or null name returns false without touching the store.
        /// </summary>
        public bool IsAuthorized(string userName)
        {
            if (String.IsNullOrEmpty(userName))
                return false;

            var r = _dataStore.GetAsync<Google.Apis.Auth.OAuth2.Responses.TokenResponse>(userName + "@Google.Api.Calendars");
            return (r != null && r.Result != null);
        }
        /// <summary>
        /// Makes one small CalendarList call to prove the credential works; API errors propagate to
        /// the caller.
        /// </summary>
        public void Authenticate()
        {
            if (_authenticator == null)
                throw new Exception("Service not initialized");

            var service = new Google.Apis.Calendar.v3.CalendarService(this._authenticator);
            service.CalendarList.List().Execute();
        }
 
        /// <summary>
        /// Does nothing unless a token is stored for the current user. The cached calendar list is
        /// cleared, so GetCalendarList fetches a fresh list from the server. Each calendar then
        /// does an incremental event sync from its saved token, and the new tokens are saved in
        /// SyncState once every calendar has finished.
        /// </summary>
        public void RefreshCache(RefreshStatus refreshStatus = null, string calendarId = null)
        {
            SyncState syncState = _cache.GetObject<SyncState>("Sync.Calendars", "#sync", true) ?? new SyncState();

            // Refresh calendarlist                    
            if (IsAuthorized(_userName))
            {
                _cache.RemoveAllObjects<Google.Apis.Calendar.v3.Data.CalendarListEntry>("#calendarlist");

                _cache.GetObjects<CalendarListEntry>("#calendarlist").ForEach(x => _cache.RemoveObject<CalendarListEntry>(x.Id, "#calendarlist"));


                // Filtering happens after the full fetch, so an unknown calendarId gives an empty
                // list, no calendar is refreshed, and only LastSync is stamped.
                List<Google.Apis.Calendar.v3.Data.CalendarListEntry> calendarList = calendarId == null ? GetCalendarList() : GetCalendarList().Where(x=>x.Id == calendarId).ToList();

                foreach (var calendar in calendarList)
                {
                    _cache.AddObject<Google.Apis.Calendar.v3.Data.CalendarListEntry>(calendar.Id, calendar, "#calendarlist");

                    try
                    {
                        string syncToken = null;
                        if (syncState.SyncTokenList.ContainsKey(calendar.Id))
                            syncToken = syncState.SyncTokenList[calendar.Id];

                        // A null token makes _GetEvents do a full listing; a stored one returns
                        // only the changes since that token was issued. syncToken is overwritten
                        // with the token for the next run.
                        _GetEvents(calendar.Id, syncState.LastSync, ref syncToken, refreshStatus);

                        if (syncState.SyncTokenList.ContainsKey(calendar.Id))
                            syncState.SyncTokenList[calendar.Id] = syncToken;
                        else
                            syncState.SyncTokenList.Add(calendar.Id, syncToken);
                    }
                    catch (Google.GoogleApiException ex)
                    {
                        // HTTP 410 means the server no longer accepts the sync token. The
                        // calendar's cached events are dropped and a full sync with a null token
                        // rebuilds them. Any other API error aborts the whole refresh.
                        if (ex.HttpStatusCode == System.Net.HttpStatusCode.Gone)
                        {
                            string syncToken = null;
                            _cache.RemoveAllObjects<Event>(calendar.Id);
                            _GetEvents(calendar.Id, System.DateTime.MinValue, ref syncToken, refreshStatus);

                            if (syncState.SyncTokenList.ContainsKey(calendar.Id))
                                syncState.SyncTokenList[calendar.Id] = syncToken;
                            else
                                syncState.SyncTokenList.Add(calendar.Id, syncToken);
                        }
                        else
                            throw;
                    }
                }

                // Reached only when no calendar threw, so an aborted refresh leaves the earlier
                // tokens in the cache and the next run repeats from them.
                syncState.LastSync = DateTime.UtcNow;
                _cache.AddObject<SyncState>("Sync.Calendars", syncState, "#sync");
            }
        }

        /// <summary>
        /// Both overloads read only the cached events of the calendar and make no network call.
        /// </summary>
        public List<Google.Apis.Calendar.v3.Data.Event> GetEvents(string calendarId, Func<Event,bool> filter)
        {
            return _cache.GetObjects<Event>(calendarId, filter, true);
        }

        public List<Google.Apis.Calendar.v3.Data.Event> GetEvents(string calendarId)
        {
            return _cache.GetObjects<Event>(calendarId);
        }

        /// <summary>
        /// Parses compact iCalendar dates such as RRULE UNTIL values. "yyyyMMddTHHmmssZ" is read as
        /// UTC and converted to local time, "yyyyMMddTHHmmss" is taken as given, and "yyyyMMdd"
        /// gives midnight. Any failure, a null string included, returns DateTime.MinValue instead
        /// of throwing.
        /// </summary>
        public static DateTime TextToDate(string s)
        {            
            try
            {
                if (s.Contains("T"))
                {
                    if (s.Contains("Z"))
                        return DateTime.ParseExact(s, "yyyyMMdd\"T\"HHmmss\"Z\"", new CultureInfo("en-US")).ToLocalTime();

                    return DateTime.ParseExact(s, "yyyyMMdd\"T\"HHmmss", new CultureInfo("en-US"));
                }
                return DateTime.ParseExact(s, "yyyyMMdd", new CultureInfo("en-US"));                
            }
            catch
            {
                return DateTime.MinValue;
            }            
        }

        /// <summary>
        /// An all-day Date string is parsed as midnight, and a timed event uses its DateTime. The
        /// window includes startTime and reaches the end of endTime's day, so with endTime at 09:00
        /// an event at 23:30 that day still counts. One of Date or DateTime must be set, and
        /// OccursWithin checks this before calling.
        /// </summary>
        public static bool Between(EventDateTime time, DateTime startTime, DateTime endTime)
        {
            DateTime? date = time.Date == null ? time.DateTime : DateTime.ParseExact(time.Date, "yyyy-MM-dd", null);

           return (date.Value >= startTime && date.Value < endTime.Date.AddDays(1)); 
        }
        /// <summary>
        /// Splits "FREQ=WEEKLY;INTERVAL=2;COUNT=5" into key/value pairs. When a key repeats, the
        /// first value wins. StringDictionary ignores the case of keys and returns null for a
        /// missing key, which the callers use for their defaults.
        /// </summary>
        public static StringDictionary ParseRRule(string rrule)
        {
            StringDictionary output = new StringDictionary();
            string[] lines = rrule.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
            {
                var kvp = line.Split(new char[] { '=' });

                if (!output.ContainsKey(kvp[0]))
                    output.Add(kvp[0], kvp[1]);
            }

            return output;
        }

        /// <summary>
        /// A network call that returns the event colour palette keyed by colour id; Event__ is the
        /// library's property for the "event" part of the response.
        /// </summary>
        public IDictionary<string, ColorDefinition> GetColors()
        {
            Google.Apis.Calendar.v3.CalendarService service = new Google.Apis.Calendar.v3.CalendarService(this._authenticator);
            Colors colors = service.Colors.Get().Execute();

            return colors.Event__;
        }

        /// <summary>
        /// Looks in the cache only and makes no network call.
        /// </summary>
        public Event GetEvent(string eventId, string calendarId)
        {
            return _cache.GetObject<Event>(eventId, calendarId, true);
        }

        /// <summary>
        /// Cached instances of a series are the events whose RecurringEventId equals the parent's
        /// id.
        /// </summary>
        public List<Event> GetEventExceptions(string calendarId, string eventId)
        {
            return GetEvents(calendarId, x => x.RecurringEventId == eventId);
        }

        /// <summary>
        /// Writes MinValue into Created on the event object itself when it is missing.
        /// </summary>
        public bool OccursWithin(Event event1, DateTime startTime, DateTime endTime)
        {
            if (!event1.Created.HasValue)
                event1.Created = DateTime.MinValue;

            if (event1.RecurringEventId != null)  // It's an exception (already processed as part of its parent); skip
                return false;

            // A single event counts when its start falls in the Between window; an event with no
            // start never counts.
            if (event1.Recurrence == null || !event1.Recurrence.Any())
            {                
                if ( event1.Start?.Date != null || event1.Start?.DateTime != null)
                    return Between(event1.Start, startTime, endTime);

                return false;
            }
            
            // Every RRULE line among the Recurrence entries is joined into one "RRULE:a;b;"
            // string, and other lines are ignored. With no RRULE line the parsed rule is empty,
            // FREQ is null, and only the start and end checks below can match.
            StringBuilder rrule = new StringBuilder();
            rrule.Append("RRULE:");
            event1.Recurrence.ToList().ForEach(x=> {

                Match m = Regex.Match(x, @"RRULE:(.*)");
                if (m.Success)
                    rrule.Append(m.Groups[1].Value + ";");
            });

            Match m1 = Regex.Match(rrule.ToString(), @"RRULE:(.*)");
            var lines = ParseRRule(m1.Groups[1].Value);
            // A missing COUNT becomes -1, meaning no count limit; a missing INTERVAL becomes 1.
            int count = Convert.ToInt32(lines["COUNT"] ?? "-1");
            int interval = Convert.ToInt32(lines["INTERVAL"] ?? "1");

            string frequency = lines["FREQ"]; 

            if (event1.Recurrence != null)
            {
                DateTime? date = GetDate(event1.Start);

                if (date == null)
                    return false;

                // For a series with no COUNT or UNTIL, stepping stops one day past endTime.
                DateTime endDate = endTime.AddDays(1);

                // COUNT sets the end at start plus interval × count periods; for example WEEKLY,
                // INTERVAL=2, COUNT=3 from day D gives D + 42 days.
                if (count > -1)
                {
                    if ( frequency == "DAILY")
                        endDate = date.Value.AddDays( (interval) * count);
                    else if ( frequency == "MONTHLY")
                        endDate = date.Value.AddMonths(interval * count);
                    else if ( frequency == "WEEKLY")
                        endDate = date.Value.AddDays((interval * 7) * count);
                    else if ( frequency == "YEARLY")
                        endDate = date.Value.AddYears(interval * count);
                }

                // UNTIL overrides COUNT. An unreadable UNTIL becomes MinValue through TextToDate,
                // so the stepping loop below never runs.
                if (!String.IsNullOrEmpty(lines["UNTIL"]))
                     endDate = TextToDate(lines["UNTIL"]);

                if ( date >= startTime && date <= endTime ) return true;  // Event starts after startTime
                if ( endDate >= startTime && endDate <= endTime ) return true;  // Event ends before endTime

                // Steps one period at a time from the first start, and returns true at the first
                // occurrence inside [startTime, endTime]. For example, DAILY INTERVAL=3 starting
                // 10 days before startTime gives -7, -4, -1, +2 days, and +2 matches. An unknown
                // FREQ stops at once, and the interval > 0 guard keeps a zero interval from
                // looping forever.
                if (interval > 0)
                {
                    DateTime? occurrence = date;

                    while (occurrence < endDate)
                    {
                        if (frequency == "DAILY")
                            occurrence = occurrence.Value.AddDays(interval);
                        else if (frequency == "MONTHLY")
                            occurrence = occurrence.Value.AddMonths(interval);
                        else if (frequency == "WEEKLY")
                            occurrence = occurrence.Value.AddDays(interval * 7);
                        else if (frequency == "YEARLY")
                            occurrence = occurrence.Value.AddYears(interval);
                        else
                            break;

                        if ( occurrence > endDate)  // Occurrence is past the end of the recurrence so exit
                            break;

                        if (occurrence >= startTime && occurrence <= endTime)
                            return true;
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// Matches cached events to the range, then indexes the matches by id. Each matching series
        /// then has its cached exceptions added, except those already matched, and they are added
        /// whatever their own dates are, because OccursWithin rejects every event that has a
        /// RecurringEventId. Each added exception gets its parent's Updated value, which changes
        /// the cached objects. Sorting uses the sortable "s" timestamp of Created followed by
        /// RecurringEventId, so at equal creation times a parent, whose suffix is empty, comes
        /// before its instances.
        /// </summary>
        public List<Google.Apis.Calendar.v3.Data.Event> GetEvents(string calendarId, DateTime startTimeUTC, DateTime endTimeUTC)
        {
            var events = _cache.GetObjects<Event>(calendarId, event1 => OccursWithin(event1, startTimeUTC, endTimeUTC), true);

            Dictionary<string, Event> eventList = new Dictionary<string, Event>();

            events.ForEach(x => {
                if ( !eventList.ContainsKey(x.Id))
                    eventList.Add(x.Id, x);
            });

            foreach (Event evnt in eventList.Values.Where(x => x.Recurrence != null))
            {
                List<Event> exceptions = GetEventExceptions(calendarId, evnt.Id);
                exceptions.ForEach(x => x.Updated = evnt.Updated);
                events.AddRange(exceptions.Where(x => !eventList.ContainsKey(x.Id)  ));
            }

            return events.OrderBy(x => (x.Created ?? DateTime.MinValue).ToString("s") + x.RecurringEventId).ToList();
        }
        /// <summary>
        /// SingleEvents=false returns each series as one parent plus its changed instances. Deleted
        /// items are asked for only when a sync token is present, so an incremental sync sees
        /// cancellations and a full listing does not. The method returns every cached event of the
        /// calendar, not only the ones fetched now.
        /// </summary>
        public List<Google.Apis.Calendar.v3.Data.Event> _GetEvents(string calendarId, DateTime? modifiedSince, ref string syncToken, RefreshStatus refreshStatus)
        {            
            Google.Apis.Calendar.v3.CalendarService cService = new Google.Apis.Calendar.v3.CalendarService(this._authenticator);

            var eventsRequest = cService.Events.List(calendarId);
            eventsRequest.ShowDeleted = true;
            eventsRequest.MaxAttendees = 5000;
            eventsRequest.ShowHiddenInvitations = true;
            eventsRequest.SingleEvents = false;
            eventsRequest.SyncToken = syncToken;  
            if ( syncToken == null)
                eventsRequest.ShowDeleted = false;

            Events events = null;
            long count = 0;
            do
            {
                events = eventsRequest.Execute();

                // A page with no items ends paging before syncToken is updated, so the token from
                // the last full page, or the caller's token, is kept.
                if (events.Items == null)
                    break;

                foreach (var event1 in events.Items)
                {
                    if (refreshStatus != null)
                        refreshStatus(count++);

                    Event eventParent=null;

                    if (event1.RecurringEventId != null)
                        eventParent = _cache.GetObject<Event>(event1.RecurringEventId, calendarId, true);

                    // An instance of a cached series that arrives without Updated gets the current
                    // time and a Start rebuilt from the date text after the last underscore in its
                    // id.
                    if (eventParent != null && event1.Updated == null)
                    {
                        event1.Updated = DateTime.UtcNow;

                        // The first group is greedy, so group 2 is the text after the last
                        // underscore. A "<parentId>_yyyyMMdd" id gives an all-day start with both
                        // Date and DateTime set; "<parentId>_yyyyMMddTHHmmssZ" gives a timed start
                        // parsed as UTC with the raw text kept. Any other suffix leaves Start
                        // empty.
                        Match m = Regex.Match(event1.Id, "(^_?.*)_(.*)");
                        if (m.Success)
                        {
                            string sDate = m.Groups[2].Value;
                            event1.Start = new EventDateTime();

                            if ( DateTime.TryParseExact(sDate, "yyyyMMdd", null, DateTimeStyles.AssumeLocal, out DateTime date))
                            { 
                                event1.Start.Date = date.ToString("yyyy-MM-dd");
                                event1.Start.DateTime = date;
                            }
                            else if (DateTime.TryParseExact(sDate, @"yyyyMMdd\THHmmss\Z", null, DateTimeStyles.AssumeUniversal, out date))
                            {
                                event1.Start.DateTimeRaw = sDate;
                                event1.Start.DateTime = date;
                            }
                        }
                    }

                    // A cancelled event is removed from the cache when it is a standalone event
                    // without Updated, or an instance whose parent isn't cached. Cancelled
                    // instances of cached series are stored, to record removed occurrences, as are
                    // cancelled standalone events that carry Updated, which Purge clears later.
                    if (event1.Status == "cancelled" && ((event1.Updated == null && event1.RecurringEventId == null) || (event1.RecurringEventId != null && eventParent == null)))
                    {
                        _cache.RemoveObject<Event>(event1.Id, calendarId);
                    }
                    else
                        _cache.AddObject<Event>(event1.Id, event1, calendarId);
                }

                // The API gives the next sync token only on the last page, so the value left after
                // the loop is the one the caller stores.
                eventsRequest.PageToken = events.NextPageToken;
                syncToken = events.NextSyncToken;

                if (eventsRequest.UpdatedMin != null)
                    eventsRequest.UpdatedMin = modifiedSince.Value.ToUniversalTime();
            } while (eventsRequest.PageToken != null);

            return (_cache.GetObjects<Event>(calendarId));            
        }
        /// <summary>
        /// Sends one update per event, with notifications off, in batches that block until done.
        /// Each response runs the callback, which records the result and, on success, replaces the
        /// cache entry with the server's copy. The Index in each result counts within its own
        /// batch, so it restarts at 0 every fifty requests. Per-request errors are recorded, not
        /// thrown.
        /// </summary>
        public List<SyncResult<Google.Apis.Calendar.v3.Data.Event>> UpdateEvent(List<Google.Apis.Calendar.v3.Data.Event> events, string calendarId)
        {
            var service = new Google.Apis.Calendar.v3.CalendarService(this._authenticator);
            var batch = new Google.Apis.Requests.BatchRequest(service);
            
            List<SyncResult<Event>> results = new List<SyncResult<Event>>();
            int counter = 0;
            
            foreach (var event1 in events)
            {
                var request = service.Events.Update(event1, calendarId, event1.Id);
                request.SendNotifications = false;
                batch.Queue<Event>(request, (content, error, i, message) =>
                {
                    results.Add(new SyncResult<Event>() { Item = content, Error = error, Message = message.StatusCode.ToString(), Index = i, Status = (BatchStatusCode)message.StatusCode });

                    if ( error == null)
                        _cache.AddObject<Event>(content.Id, content, calendarId);
                });

                counter++;

                // For example, 120 events go out as batches of 50, 50 and 20. A fresh BatchRequest
                // is started so requests already sent aren't queued again.
                if (counter == MAX_EVENTS_PER_BATCH)
                {
                    Task response = batch.ExecuteAsync();
                    response.Wait();
                    counter = 0;
                    batch = new BatchRequest(service);
                }
            }

            if ( counter > 0)
            {
                Task response = batch.ExecuteAsync();
                response.Wait();
            }

            return results;
        }

        /// <summary>
        /// Number of requests sent in one HTTP batch; all three batch methods flush when their
        /// counter reaches this value.
        /// </summary>
        const int MAX_EVENTS_PER_BATCH = 50;

        /// <summary>
        /// Clears Id on the caller's event objects so the server assigns one, and caches each
        /// created event under that new id. Events carrying an iCalUID are imported, keeping that
        /// identity, and the others are inserted with notifications off.
        /// </summary>
        public List<SyncResult<Google.Apis.Calendar.v3.Data.Event>> InsertEvent(List<Google.Apis.Calendar.v3.Data.Event> events, string calendarId)
        {
            var service = new Google.Apis.Calendar.v3.CalendarService(this._authenticator);
            var batch = new Google.Apis.Requests.BatchRequest(service);
            
            List<SyncResult<Event>> results = new List<SyncResult<Event>>();

            int counter = 0;

            foreach (var event1 in events)
            {

                event1.Id=null;                
                IClientServiceRequest request;
                if (!String.IsNullOrEmpty(event1.ICalUID))
                    request = service.Events.Import(event1, calendarId);
                else
                {
                    request = service.Events.Insert(event1, calendarId);
                    ((EventsResource.InsertRequest)request).SendNotifications = false;
                }
                batch.Queue<Event>(request, (content, error, i, message) =>
                {
                    results.Add(new SyncResult<Event>() { Item = content, Error = error, Message = message.StatusCode.ToString(), Index = i, Status = (BatchStatusCode)message.StatusCode });

                    if ( error == null)
                        this._cache.AddObject<Event>(content.Id, content, calendarId);
                });

                counter++;

                if (counter == MAX_EVENTS_PER_BATCH)
                {
                    Task response = batch.ExecuteAsync();
                    response.Wait();
                    counter = 0;
                    batch = new BatchRequest(service);
                }
            }

            if (counter > 0)
            {
                Task response = batch.ExecuteAsync();
                response.Wait();
            }

            return results;
        }

        /// <summary>
        /// A delete response has no body, so each result carries the input event. The cache entry
        /// is also dropped when the server answers 404 or 410, because the event is already gone
        /// there.
        /// </summary>
        public List<SyncResult<Google.Apis.Calendar.v3.Data.Event>> DeleteEvent(List<Google.Apis.Calendar.v3.Data.Event> events, string calendarId)
        {
            var service = new Google.Apis.Calendar.v3.CalendarService(this._authenticator);
            var batch = new Google.Apis.Requests.BatchRequest(service);
            
            List<SyncResult<Event>> results = new List<SyncResult<Event>>();

            int counter = 0;

            foreach (var event1 in events)
            {
                var request = service.Events.Delete(calendarId, event1.Id);
                request.SendNotifications = false;
                batch.Queue<Event>(request, (content, error, i, message) =>
                {
                    results.Add(new SyncResult<Event>() { Item = event1, Error = error, Message = message.StatusCode.ToString(), Index = i, Status = (BatchStatusCode)message.StatusCode });

                    if (error == null || error.Code == (int)HttpStatusCode.NotFound || error.Code == (int)HttpStatusCode.Gone || error.Code == (int)HttpStatusCode.OK)
                        this._cache.RemoveObject<Event>(event1.Id, calendarId);                        
                });

                counter++;

                if (counter == MAX_EVENTS_PER_BATCH)
                {
                    Task response = batch.ExecuteAsync();
                    response.Wait();
                    counter = 0;
                    batch = new BatchRequest(service);
                }
            }

            if (counter > 0)
            {
                Task response = batch.ExecuteAsync();
                response.Wait();
            }

            return results;
        }

        /// <summary>
        /// Searches the cache only, skipping cancelled events and events without a start. The start
        /// must equal startDate exactly, so an all-day search must pass local midnight, and
        /// isException must match whether the event belongs to a series. In private mode, an event
        /// matches only when its summary or the search title is empty.
        /// </summary>
        public List<Google.Apis.Calendar.v3.Data.Event> FindEvent(string calendarId, string title, DateTime startDate, bool isException, bool privateEntry=false)
        {
            title = title ?? "";
            if (privateEntry)
            {
                List<Event> events = this._cache.GetObjects<Event>(calendarId);

                return events.Where(x =>
                {                    
                    if (x.Start == null || x.Status == "cancelled" )
                        return false;

                    return (GetDate(x.Start)== startDate && 
                            (String.IsNullOrEmpty(x.Summary) || String.IsNullOrEmpty(title)) && 
                            isException == (x.RecurringEventId != null));
                }).ToList();
            }
            return this._cache.GetObjects<Event>(calendarId).Where(x => { 
                if (x.Start == null || x.Status == "cancelled")
                    return false;

                // Writes an empty summary back to the cached object so Trim can't throw.
                x.Summary = x.Summary == null ? "" : x.Summary;

                return (GetDate(x.Start) == startDate) &&
                        string.Compare(x.Summary.Trim(), title.Trim(), true) == 0 &&
                        (isException == (x.RecurringEventId != null));                        
            }).ToList();
        }

        /// <summary>
        /// A null time zone is passed through unset to InsertCalendar.
        /// </summary>
        public CalendarListEntry CreateCalendar(string calendarName, string timeZone = null)
        {
            Google.Apis.Calendar.v3.Data.CalendarListEntry calendar = new Google.Apis.Calendar.v3.Data.CalendarListEntry();
            calendar.Summary = calendarName;

            calendar.TimeZone = timeZone;

            return this.InsertCalendar(calendar);
        }

        /// <summary>
        /// Reads the cache first and returns a non-empty cached list as it is; refresh clears the
        /// cache, which forces a server fetch. The fetch pages through every calendar, hidden ones
        /// included, and caches each entry.
        /// </summary>
        public List<CalendarListEntry> GetCalendarList(bool refresh=false)
        {
            if (refresh)
                this._cache.RemoveAllObjects<CalendarListEntry>("#calendarlist");

            var calendarList = this._cache.GetObjects<CalendarListEntry>("#calendarlist");

            if (calendarList.Count > 0)
                return calendarList;

            Google.Apis.Calendar.v3.CalendarService service = new Google.Apis.Calendar.v3.CalendarService(this._authenticator);
            Google.Apis.Calendar.v3.CalendarListResource.ListRequest request = service.CalendarList.List();
            request.ShowHidden = true;

            CalendarList feed = null;
            do
            {
                feed = request.Execute();

                if (feed.Items == null)
                    break;

                foreach (var calendar in feed.Items)
                {
                    this._cache.AddObject<CalendarListEntry>(calendar.Id, calendar, "#calendarlist");
                }

                request.PageToken = feed.NextPageToken;
            } while (feed.NextPageToken != null);


            return (this._cache.GetObjects<CalendarListEntry>("#calendarlist"));
        }

        /// <summary>
        /// Sends the whole entry and caches the copy the server returns.
        /// </summary>
        public CalendarListEntry UpdateCalendar(CalendarListEntry upsertCalendarList)
        {        
            Google.Apis.Calendar.v3.CalendarService service = new Google.Apis.Calendar.v3.CalendarService(this._authenticator);
            var request = service.CalendarList.Update(upsertCalendarList, upsertCalendarList.Id);

            var calendar = request.Execute();

            this._cache.AddObject<CalendarListEntry>(calendar.Id, calendar, "#calendarlist");

            return calendar;
        }

        public CalendarListEntry InsertCalendar( CalendarListEntry upsertCalendarList)
        {
            Google.Apis.Calendar.v3.CalendarService service = new Google.Apis.Calendar.v3.CalendarService(this._authenticator);

            Google.Apis.Calendar.v3.Data.Calendar newCalendar = new Google.Apis.Calendar.v3.Data.Calendar();
            newCalendar.Summary = upsertCalendarList.Summary;
            newCalendar.TimeZone = upsertCalendarList.TimeZone;
            
            // Only the summary and time zone are sent when the calendar is created. The list entry
            // is then fetched so the cache holds the same shape that GetCalendarList stores.
            newCalendar = service.Calendars.Insert(newCalendar).Execute();

            // If this second call fails, the calendar exists on the server but not in the cache.
            var calendar = service.CalendarList.Get(newCalendar.Id).Execute();

            this._cache.AddObject<CalendarListEntry>(calendar.Id, calendar, "#calendarlist");

            return calendar;
        }

        /// <summary>
        /// CalendarList.Delete takes the calendar off the user's list; cached events under this id
        /// stay in the cache.
        /// </summary>
        public string DeleteCalendar(string calendarId)
        {
            Google.Apis.Calendar.v3.CalendarService service = new Google.Apis.Calendar.v3.CalendarService(this._authenticator);
            var request = service.CalendarList.Delete(calendarId);
            var result = request.Execute();
            this._cache.RemoveObject<CalendarListEntry>(calendarId, "#calendarlist");

            return result;
        }
        
        /// <summary>
        /// Searches the cache only and returns the first calendar whose summary matches, ignoring
        /// case; it returns null when nothing matches, including when the cache is empty.
        /// </summary>
        public CalendarListEntry FindCalendar(string title)
        {            
            return this._cache.GetObjects<CalendarListEntry>("#calendarlist").FirstOrDefault(x => String.Compare(x.Summary, title, true)==0);
        }

        /// <summary>
        /// An all-day date becomes local midnight and a timed start returns its DateTime; null
        /// comes back when neither is set, and OccursWithin returns false for that case.
        /// </summary>
        public DateTime? GetDate(EventDateTime time)
        {
            return time.Date == null ? time.DateTime : DateTime.SpecifyKind( DateTime.ParseExact(time.Date, "yyyy-MM-dd", null), DateTimeKind.Local);
        }

        /// <summary>
        /// All-day values keep only the date text and drop the time. Timed values are converted to
        /// UTC, and ToUniversalTime treats an Unspecified kind as local time.
        /// </summary>
        public EventDateTime ToDate(DateTime time, bool allDay, string timeZone = null)
        {
            EventDateTime date = new Google.Apis.Calendar.v3.Data.EventDateTime();
                        
            if (allDay)
            {
                date.Date = time.Date.ToString("yyyy-MM-dd");
                date.TimeZone = timeZone;
            }                
            else
            {
                date.DateTime = time.ToUniversalTime();
                date.TimeZone = timeZone;
            }

            return date;
        }
        public bool IsPrivateConfidential(Google.Apis.Calendar.v3.Data.Event entry)
        {
            return (entry.Visibility == "private" || entry.Visibility == "confidential");
        }
        /// <summary>
        /// Visibility "default" counts as public here.
        /// </summary>
        public bool IsPublic(Google.Apis.Calendar.v3.Data.Event entry)
        {
            return (entry.Visibility == "public" || entry.Visibility == "default");
        }
        public bool IsAllDay(Google.Apis.Calendar.v3.Data.Event entry)
        {
            // An all-day event starts on a date; a timed one has no Date.
            return entry.Start.Date != null;
        }
        public void Dispose()
        {            
            _cache.Dispose();
        }

        /// <summary>
        /// Drops cancelled standalone events from the cache, the ones _GetEvents kept because they
        /// had Updated. Cancelled instances of series stay, and the server is never changed; only
        /// GetCalendarList may call it, when the cached calendar list is empty.
        /// </summary>
        public void Purge(string calendarId=null)
        {
            var calendars = (String.IsNullOrEmpty(calendarId)) ? this.GetCalendarList() : this.GetCalendarList().Where(x => x.Id == calendarId);
            foreach (var calendar in calendars)
            {
                foreach (var event1 in this.GetEvents(calendar.Id).Where(x=>x.Status == "cancelled" && x.RecurringEventId == null))
                {
                        _cache.RemoveObject<Event>(event1.Id, calendar.Id);
                }
            }
        }
    }
}
