/*
 * Checks CalendarService end to end: most tests sign in a fresh account through Accounts, write
 * events or calendars through the service and read them back through its cache. Some tests use a
 * second service over another cache folder ("elsewhere") to make changes that the first instance
 * has not seen. Two tests work directly on the cache files or on the browser set-up. The tests of
 * rule matching and date helpers create a service and never initialize it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Google.Apis.Calendar.v3.Data;
using GoogleLib.Authentication;
using GoogleLib.Service;
using Microsoft.Win32;
using ObjectCache;
using Xunit;

namespace GoogleLib.Tests
{
    public class CalendarTests
    {
        /// <summary>
        /// Monday 2 March 2026 at 09:00 UTC; each timed event in these tests is built from it and
        /// lasts one hour.
        /// </summary>
        static readonly DateTime Start = new DateTime(2026, 3, 2, 9, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// The false passed to ToDate asks for a timed date; ConvertsDatesAndReadsEntries shows
        /// that true gives an all-day one.
        /// </summary>
        static Event Timed(CalendarService calendar, string summary, DateTime start)
        {
            return new Event { Summary = summary, Start = calendar.ToDate(start, false), End = calendar.ToDate(start.AddHours(1), false) };
        }

        [Fact]
        public void CacheOutlivesTheInstanceUntilResetOrFlushed()
        {
            var user = Accounts.NewUser();
            string id;
            using (var calendar = Accounts.Calendar(user))
                id = calendar.InsertEvent(new List<Event> { Timed(calendar, "Kept", Start) }, user)[0].Item.Id;

            // A new instance over the same cache folder, never initialized, still finds the event
            // that the disposed one inserted, so the cache outlives the instance.
            var again = CalendarService.CreateInstance(Accounts.CacheRoot, user);
            Assert.Equal("Kept", again.GetEvent(id, user).Summary);
            again.ResetCache();
            again.Dispose();
            // After ResetCache and Dispose, yet another instance no longer finds the event;
            // FlushCache then removes the user's folder under the cache root.
            Assert.Null(CalendarService.CreateInstance(Accounts.CacheRoot, user).GetEvent(id, user));
            again.FlushCache();
            Assert.False(Directory.Exists(Path.Combine(Accounts.CacheRoot, @"Cache\Google", user)));
        }

        [Fact]
        public void SignsInAndOutInTheBrowser()
        {
            var user = Accounts.NewUser();
            var calendar = Accounts.Calendar(user);
            Assert.True(calendar.IsAuthorized(user));
            calendar.Authenticate();
            calendar.Unauthorize(user);
            Assert.False(calendar.IsAuthorized(user));
            // Assert.Throws wants exactly Exception, so Authenticate for the signed-out user must
            // throw that type and not a subclass.
            Assert.Throws<Exception>(() => CalendarService.CreateInstance(Accounts.CacheRoot, user).Authenticate());
        }

        [Fact]
        public void SignsInThroughABrowserThatHandsThePageToOneAlreadyRunning()
        {
            // The user's browser is already running: the one started hands it the page and exits at once,
            // and the user signs in there a moment later.
            var bin = Directory.CreateDirectory(Path.Combine(Accounts.CacheRoot, "running-browser")).FullName;
            // A copy of sleep named chrome plays the browser that is already running, kept alive
            // for 60 seconds. chrome.exe is a shell script that starts iexplore.exe with the URL
            // two seconds later, in the background, and exits at once.
            File.Copy("/bin/sleep", Path.Combine(bin, "chrome"), true);
            File.WriteAllText(Path.Combine(bin, "chrome.exe"), "#!/bin/sh\n(sleep 2; iexplore.exe \"$1\") &\n");
            Process.Start("chmod", "+x " + Path.Combine(bin, "chrome") + " " + Path.Combine(bin, "chrome.exe")).WaitForExit();
            var running = Process.Start(Path.Combine(bin, "chrome"), "60");
            // With this folder first on PATH these two files are the ones found, and Progid
            // ChromeHTML under UserChoice makes Chrome the user's handler for http.
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            var userChoice = @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice";
            using (var key = Registry.CurrentUser.CreateSubKey(userChoice))
                key.SetValue("Progid", "ChromeHTML");
            try
            {
                var user = Accounts.NewUser();
                Assert.True(Accounts.Calendar(user).IsAuthorized(user));
            }
            finally
            {
                // The registry key and the sleeping process are removed even when the sign-in
                // fails.
                Registry.CurrentUser.DeleteSubKey(userChoice);
                running.Kill();
            }
        }

        [Fact]
        public void ClosingTheSignInWindowFailsTheSignIn()
        {
            var user = Accounts.NewUser();
            var calendar = CalendarService.CreateInstance(Accounts.CacheRoot, user);
            // AuthMode keeps its default here, which opens an AuthorizeWindow. Initialize runs on
            // a task so that this thread can find that window and close it.
            var signIn = System.Threading.Tasks.Task.Run(() => calendar.Initialize(user));
            Form window = null;
            // Waits about ten seconds at most: up to 100 tries, 100 ms apart.
            for (int i = 0; i < 100 && window == null; i++, Thread.Sleep(100))
                window = Application.OpenForms.OfType<AuthorizeWindow>().FirstOrDefault();

            Assert.NotNull(window);
            // Close has to run on the window's own thread, hence Invoke. Wait wraps the
            // AuthorizationFailed in an AggregateException, which is unwrapped to check the inner
            // type.
            window.Invoke(new MethodInvoker(window.Close));
            Assert.IsType<AuthorizationFailed>(Assert.Throws<AggregateException>(() => signIn.Wait(30000)).InnerException);
        }

        [Fact]
        public void SignInGoesThroughTheProxyThatIsSet()
        {
            var user = Accounts.NewUser();
            var calendar = CalendarService.CreateInstance(Accounts.CacheRoot, user);
            calendar.AuthMode = AuthMode.Native;
            // Nothing in these tests listens on port 1, so the expected AuthorizationFailed shows
            // that the sign-in went to the proxy instead of around it.
            calendar.Proxy = new System.Net.WebProxy("http://127.0.0.1:1");
            Assert.Throws<AuthorizationFailed>(() => calendar.Initialize(user));
        }

        [Fact]
        public void RefreshFollowsChangesMadeElsewhere()
        {
            var user = Accounts.NewUser();
            var here = Accounts.Calendar(user);
            var elsewhere = Accounts.Calendar(user, Path.Combine(Accounts.CacheRoot, "elsewhere"));
            // Six events written by the second instance; the server lists four at a time, so the
            // first instance reads them in two pages.
            var inserted = elsewhere.InsertEvent(Enumerable.Range(0, 6).Select(i => Timed(elsewhere, "Event " + i, Start.AddDays(i))).ToList(), user);

            var progress = new List<long>();
            here.RefreshCache(count => progress.Add(count));
            // The callback gets the counts 0 through 5, one per event, across both pages.
            Assert.Equal(new long[] { 0, 1, 2, 3, 4, 5 }, progress);
            Assert.Equal(6, here.GetEvents(user).Count);

            // A deletion comes through the sync token as a cancelled event, which Purge then drops.
            elsewhere.DeleteEvent(new List<Event> { inserted[0].Item }, user);
            here.RefreshCache(null, user);
            // The cancelled event stays in the cache until Purge, but the seven-day window already
            // leaves it out, giving 5.
            Assert.Equal("cancelled", here.GetEvent(inserted[0].Item.Id, user).Status);
            Assert.Equal(5, here.GetEvents(user, Start, Start.AddDays(7)).Count);
            here.Purge();
            Assert.Null(here.GetEvent(inserted[0].Item.Id, user));
            Assert.Equal(5, here.GetEvents(user).Count);
        }

        [Fact]
        public void RefreshWithASyncTokenTheServerNoLongerKnowsReloadsTheCalendar()
        {
            var user = Accounts.NewUser();
            string id;
            using (var calendar = Accounts.Calendar(user))
                id = calendar.InsertEvent(new List<Event> { Timed(calendar, "Live", Start) }, user)[0].Item.Id;

            // What an earlier run of the server left: its token, beside an event that it never sent again.
            using (var cache = new JsonObjectCache(Path.Combine(Accounts.CacheRoot, @"Cache\Google", user), JsonObjectCache.CacheMode.MultiFile, "cache"))
            {
                var state = new SyncState();
                // A token whose run part is "earlier" can never equal the server's eight hex
                // digits, so the server answers 410 Gone. The refresh must then reload the
                // calendar, and the stale event, which is never sent again, has to disappear.
                state.SyncTokenList[user] = "earlier:1";
                cache.AddObject("Sync.Calendars", state, "#sync");
                cache.AddObject("stale", new Event { Id = "stale", Summary = "Stale" }, user);
            }

            var again = Accounts.Calendar(user);
            again.RefreshCache();
            Assert.Equal(new[] { id }, again.GetEvents(user).Select(x => x.Id));
        }

        [Fact]
        public void ReadsEventsFromTheCache()
        {
            var user = Accounts.NewUser();
            var calendar = Accounts.Calendar(user);
            var weekly = Timed(calendar, "Weekly", Start);
            // Weekly for ten weeks from Monday 2 March; the moved event below is tied to it
            // through RecurringEventId and falls on 9 March at 11:00.
            weekly.Recurrence = new List<string> { "RRULE:FREQ=WEEKLY;COUNT=10" };
            var privateEntry = Timed(calendar, null, Start.AddDays(2));
            var inserted = calendar.InsertEvent(new List<Event> { weekly, Timed(calendar, "Single", Start.AddDays(1)), privateEntry }, user);
            var weeklyId = inserted.Single(x => x.Item.Summary == "Weekly").Item.Id;
            var moved = Timed(calendar, "Weekly, moved", Start.AddDays(7).AddHours(2));
            moved.RecurringEventId = weeklyId;
            var movedId = calendar.InsertEvent(new List<Event> { moved }, user)[0].Item.Id;

            // Four entries: the series counts once, plus the single event, the one without a
            // summary and the exception.
            Assert.Equal(4, calendar.GetEvents(user).Count);
            Assert.Equal(new[] { "Single" }, calendar.GetEvents(user, x => x.Summary == "Single").Select(x => x.Summary));
            // Two lines down, the window from 22 March 09:00 to 24 March 09:00 holds the series'
            // occurrence on 23 March.
            Assert.Equal(new[] { movedId }, calendar.GetEventExceptions(user, weeklyId).Select(x => x.Id));
            // Weeks later only the series matches, through its rule, and brings its exception along.
            Assert.Equal(new[] { weeklyId, movedId }, calendar.GetEvents(user, Start.AddDays(20), Start.AddDays(22)).Select(x => x.Id));

            // The summary matches regardless of case and surrounding spaces.
            Assert.Equal("Single", calendar.FindEvent(user, " single ", Start.AddDays(1), false).Single().Summary);
            Assert.Equal(movedId, calendar.FindEvent(user, "weekly, moved", Start.AddDays(7).AddHours(2), true).Single().Id);
            // The event with no summary is found under "Private" only when the last argument is
            // true, and only on its own day, 4 March.
            Assert.Empty(calendar.FindEvent(user, "Private", Start.AddDays(2), false));
            Assert.Single(calendar.FindEvent(user, "Private", Start.AddDays(2), false, true));
            Assert.Empty(calendar.FindEvent(user, "Private", Start.AddDays(1), false, true));
        }

        [Theory]
        [InlineData(null, false, "2026-03-02", true)]
        [InlineData("RRULE:FREQ=DAILY;COUNT=5", false, "2026-03-06", true)]
        [InlineData("RRULE:FREQ=DAILY;COUNT=5", false, "2026-03-09", false)]
        [InlineData("RRULE:FREQ=DAILY;UNTIL=20260305T090000Z", false, "2026-03-07", false)]
        [InlineData("RRULE:FREQ=WEEKLY;INTERVAL=2;COUNT=3", false, "2026-03-16", true)]
        [InlineData("RRULE:FREQ=WEEKLY;INTERVAL=2;COUNT=3", false, "2026-03-09", false)]
        [InlineData("RRULE:FREQ=MONTHLY;COUNT=3", false, "2026-05-02", true)]
        [InlineData("RRULE:FREQ=YEARLY;INTERVAL=2", false, "2029-03-02", false)]
        [InlineData("RRULE:FREQ=YEARLY;INTERVAL=2", false, "2030-03-02", true)]
        [InlineData(null, true, "2026-03-02", false)]
        public void OccursWithinFollowsTheRule(string rule, bool isException, string day, bool occurs)
        {
            // The service is never initialized here, so OccursWithin works from the event and its
            // rule without the server.
            var calendar = CalendarService.CreateInstance(Accounts.CacheRoot, "rules");
            var event1 = Timed(calendar, "Event", Start);
            event1.Recurrence = rule == null ? null : new List<string> { rule };
            event1.RecurringEventId = isException ? "master" : null;
            // The window runs from 08:00 to 10:00 UTC on the day and holds the 09:00 start. DAILY
            // COUNT=5 runs from 2 to 6 March, so the 6th matches and the 9th does not, and UNTIL
            // stops on 5 March. Every other week with COUNT=3 gives 2, 16 and 30 March, MONTHLY
            // COUNT=3 reaches 2 May, and every other year gives 2028 and 2030 but not 2029. An
            // exception without a rule never matches on its own.
            var windowStart = DateTime.SpecifyKind(DateTime.Parse(day), DateTimeKind.Utc).AddHours(8);
            Assert.Equal(occurs, calendar.OccursWithin(event1, windowStart, windowStart.AddHours(2)));
        }

        [Fact]
        public void WritesEventsInBatches()
        {
            var user = Accounts.NewUser();
            var calendar = Accounts.Calendar(user);
            var imported = Timed(calendar, "Imported", Start);
            // The server keeps a given iCalUID only on its import path, while a plain insert
            // overwrites it with the new id plus @google.com. The assert below therefore shows
            // that this event went through import.
            imported.ICalUID = "uid-1@example.com";
            var inserted = calendar.InsertEvent(new List<Event> { imported, Timed(calendar, "Inserted", Start) }, user);
            Assert.All(inserted, x => Assert.Equal(BatchStatusCode.OK, x.Status));
            Assert.Equal("uid-1@example.com", inserted.Single(x => x.Item.Summary == "Imported").Item.ICalUID);

            var event1 = calendar.GetEvent(inserted.Single(x => x.Item.Summary == "Inserted").Item.Id, user);
            event1.Summary = "Updated";
            Assert.Equal(BatchStatusCode.OK, calendar.UpdateEvent(new List<Event> { event1 }, user).Single().Status);
            Assert.Equal("Updated", calendar.GetEvent(event1.Id, user).Summary);
        }

        [Fact]
        public void DeletesInBatchesOfFiftyAndUncachesEachDeletedEvent()
        {
            var user = Accounts.NewUser();
            var calendar = Accounts.Calendar(user);
            // 55 events: deleting the first 54 takes a batch of fifty and one of four, and
            // events[52] falls in the second batch.
            var events = calendar.InsertEvent(Enumerable.Range(0, 55).Select(i => Timed(calendar, "Event " + i, Start.AddHours(i))).ToList(), user).Select(x => x.Item).ToList();
            // One of them the server no longer has.
            Accounts.Calendar(user, Path.Combine(Accounts.CacheRoot, "elsewhere")).DeleteEvent(new List<Event> { events[52] }, user);

            var results = calendar.DeleteEvent(events.Take(54).ToList(), user);
            Assert.Equal(events.Take(54).Select(x => x.Id), results.Select(x => x.Item.Id));
            // The server answers 410 for an event that is already cancelled, which comes back as
            // GONE, and the result keeps its place in the order.
            Assert.Equal(BatchStatusCode.GONE, results[52].Status);
            // Only the 55th event, never sent for deletion, stays in the cache, so the event that
            // the server no longer had was uncached too.
            Assert.Equal(new[] { events[54].Id }, calendar.GetEvents(user).Select(x => x.Id));
        }

        [Fact]
        public void ManagesCalendars()
        {
            var user = Accounts.NewUser();
            var calendar = Accounts.Calendar(user);
            Assert.Equal(new[] { user }, calendar.GetCalendarList().Select(x => x.Id));
            var created = calendar.CreateCalendar("Work");
            // The lower-case "work" finds the calendar created as "Work".
            Assert.Equal(created.Id, calendar.FindCalendar("work").Id);
            Assert.Equal(2, calendar.GetCalendarList().Count);

            created.Summary = "Work, renamed";
            calendar.UpdateCalendar(created);
            // The primary calendar's summary is the user's address, as the server sets it for a
            // new account.
            Assert.Equal(new[] { user, "Work, renamed" }, calendar.GetCalendarList(true).Select(x => x.Summary));

            calendar.DeleteCalendar(created.Id);
            Assert.Null(calendar.FindCalendar("Work, renamed"));
            Assert.Single(calendar.GetCalendarList(true));
        }

        [Fact]
        public void GetsTheColourPalette()
        {
            var user = Accounts.NewUser();
            // #7986cb is the background that the server's colour table gives colour 1.
            Assert.Equal("#7986cb", Accounts.Calendar(user).GetColors()["1"].Background);
        }

        [Fact]
        public void ConvertsDatesAndReadsEntries()
        {
            // TextToDate takes yyyyMMdd with an optional THHmmss, reads a trailing Z as UTC and
            // turns it into local time; a dashed date gives DateTime.MinValue.
            Assert.Equal(new DateTime(2026, 3, 2), CalendarService.TextToDate("20260302"));
            Assert.Equal(new DateTime(2026, 3, 2, 9, 30, 0), CalendarService.TextToDate("20260302T093000"));
            Assert.Equal(new DateTime(2026, 3, 2, 9, 30, 0, DateTimeKind.Utc).ToLocalTime(), CalendarService.TextToDate("20260302T093000Z"));
            Assert.Equal(DateTime.MinValue, CalendarService.TextToDate("2026-03-02"));
            // When FREQ is given twice, the first value, DAILY, is the one kept.
            var rule = CalendarService.ParseRRule("FREQ=DAILY;COUNT=2;FREQ=WEEKLY");
            Assert.Equal("DAILY", rule["FREQ"]);
            Assert.Equal("2", rule["COUNT"]);

            var calendar = CalendarService.CreateInstance(Accounts.CacheRoot, "helpers");
            // The all-day start is given as 15:00 on 2 March, yet it reads back as midnight of
            // that day.
            var allDay = new Event { Start = calendar.ToDate(new DateTime(2026, 3, 2, 15, 0, 0), true), End = calendar.ToDate(new DateTime(2026, 3, 3), true), Visibility = "confidential" };
            var timed = Timed(calendar, "Timed", Start.ToLocalTime());
            timed.Visibility = "default";
            Assert.Equal(new DateTime(2026, 3, 2), calendar.GetDate(allDay.Start));
            Assert.Equal(Start, calendar.GetDate(timed.Start));
            Assert.True(calendar.IsAllDay(allDay));
            Assert.False(calendar.IsAllDay(timed));
            // The end of a window counts as a whole day.
            Assert.True(CalendarService.Between(allDay.Start, new DateTime(2026, 3, 1), new DateTime(2026, 3, 2, 8, 0, 0)));
            // A window that ends on 1 March at 23:00 stops short of the all-day start on 2 March.
            Assert.False(CalendarService.Between(allDay.Start, new DateTime(2026, 3, 1), new DateTime(2026, 3, 1, 23, 0, 0)));
            // Visibility confidential counts as private or confidential and not public; default
            // counts as public.
            Assert.True(calendar.IsPrivateConfidential(allDay) && !calendar.IsPublic(allDay));
            Assert.True(calendar.IsPublic(timed) && !calendar.IsPrivateConfidential(timed));
        }
    }
}
