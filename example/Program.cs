// GoogleLib's example: signs an account in to both services in the user's browser, refreshes their
// caches, lists the calendars and this week's events, then writes an event and a task, reads each back,
// updates and deletes it, printing what comes back at each step.
// Usage: mono Example.exe ACCOUNT
using System;
using System.Collections.Generic;
using System.IO;
using Google.Apis.Calendar.v3.Data;
using GoogleLib.Service;
using Task = Google.Apis.Tasks.v1.Data.Task;

namespace Example
{
    static class Program
    {
        static void Main(string[] args)
        {
            // With no argument a placeholder account is used; both services cache under one folder
            // of the temp path.
            var account = args.Length > 0 ? args[0] : "someone@example.com";
            var cacheDir = Path.Combine(Path.GetTempPath(), "GoogleLibExample");

            // Nested usings dispose tasks first, then calendar, also when the demo throws.
            using (var calendar = CalendarService.CreateInstance(cacheDir, account))
            using (var tasks = TaskService.CreateInstance(cacheDir, account))
            {
                // AuthMode.Native is set on each service before it is initialized for the account.
                calendar.AuthMode = AuthMode.Native;
                calendar.Initialize(account);
                tasks.AuthMode = AuthMode.Native;
                tasks.Initialize(account);
                Console.WriteLine("Signed in: calendar " + calendar.IsAuthorized(account) + ", tasks " + tasks.IsAuthorized(account));

                calendar.RefreshCache();
                tasks.RefreshCache();
                foreach (var entry in calendar.GetCalendarList())
                    Console.WriteLine("Calendar: " + entry.Id + " (" + entry.Summary + ")");
                // DayOfWeek counts Sunday as 0, so this is midnight UTC of the last Sunday: on a
                // Wednesday, 3 days back; on a Sunday, today. GetEvents is then asked for the
                // range up to Saturday midnight.
                var weekStart = DateTime.UtcNow.Date.AddDays(-(int)DateTime.UtcNow.DayOfWeek);
                Console.WriteLine("Events this week: " + calendar.GetEvents(account, weekStart, weekStart.AddDays(6)).Count);

                var start = DateTime.UtcNow.AddHours(1);
                var newEvent = new Event { Summary = "Example meeting", Start = calendar.ToDate(start, false), End = calendar.ToDate(start.AddHours(1), false) };
                // The write methods take a list and return a list of results; the first one, for
                // the single event sent, holds a Status and the returned Item.
                var inserted = calendar.InsertEvent(new List<Event> { newEvent }, account)[0];
                Console.WriteLine("Inserted event: " + inserted.Status + " " + inserted.Item.Id + " \"" + inserted.Item.Summary + "\"");
                var event1 = calendar.GetEvent(inserted.Item.Id, account);
                Console.WriteLine("Read back: \"" + event1.Summary + "\" at " + calendar.GetDate(event1.Start));
                event1.Summary = "Example meeting, renamed";
                var updated = calendar.UpdateEvent(new List<Event> { event1 }, account)[0];
                // The summary printed comes from a fresh GetEvent, not from the update result.
                Console.WriteLine("Updated event: " + updated.Status + " \"" + calendar.GetEvent(event1.Id, account).Summary + "\"");
                var deleted = calendar.DeleteEvent(new List<Event> { event1 }, account)[0];
                // Prints whether GetEvent still finds the deleted event's id.
                Console.WriteLine("Deleted event: " + deleted.Status + ", still cached: " + (calendar.GetEvent(event1.Id, account) != null));

                // No list is named for the task; the returned Item's Parent is what the next line
                // passes to GetTask as its second argument.
                var insertedTask = tasks.InsertTask(new List<Task> { new Task { Title = "Example task" } })[0];
                Console.WriteLine("Inserted task: " + insertedTask.Status + " " + insertedTask.Item.Id + " in " + insertedTask.Item.Parent);
                var task = tasks.GetTask(insertedTask.Item.Id, insertedTask.Item.Parent);
                Console.WriteLine("Read back: \"" + task.Title + "\"");
                task.Title = "Example task, renamed";
                var updatedTask = tasks.UpdateTask(new List<Task> { task })[0];
                Console.WriteLine("Updated task: " + updatedTask.Status + " \"" + updatedTask.Item.Title + "\"");
                // Deletes the task as the update returned it; the check after it passes null
                // instead of Parent.
                var deletedTask = tasks.DeleteTasks(new List<Task> { updatedTask.Item })[0];
                Console.WriteLine("Deleted task: " + deletedTask.Status + ", still cached: " + (tasks.GetTask(task.Id, null) != null));
            }
        }
    }
}
