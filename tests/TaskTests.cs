/*
 * Integration tests for TaskService, each run against a fresh account from Accounts.NewUser. They
 * cover a cache that outlives its service until ResetCache and FlushCache, and signing in and out.
 * They check that RefreshCache picks up writes made by a second service with its own cache folder,
 * and that reads filter on Hidden, list and title. They also cover moving a task between lists,
 * batched updates and task-list management. DefaultList is the shared setup: it refreshes the
 * cache and takes the new user's only list as a starting point.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Google.Apis.Tasks.v1.Data;
using GoogleLib.Service;
using ObjectCache;
using Xunit;
using Task = Google.Apis.Tasks.v1.Data.Task;

namespace GoogleLib.Tests
{
    public class TaskTests
    {
        /// <summary>
        /// RefreshCache runs first so GetTaskLists sees the server's lists; Single throws unless
        /// the fresh user has exactly one.
        /// </summary>
        static string DefaultList(TaskService tasks)
        {
            tasks.RefreshCache();
            return tasks.GetTaskLists().Single().Id;
        }

        [Fact]
        public void CacheOutlivesTheInstanceUntilResetOrFlushed()
        {
            var user = Accounts.NewUser();
            string id;
            using (var tasks = Accounts.Tasks(user))
                id = tasks.InsertTask(new List<Task> { new Task { Title = "Kept", Parent = DefaultList(tasks) } })[0].Item.Id;

            // The test relies on this path being where the disposed instance kept its cache; the
            // new TaskService reads the task from it without a refresh.
            var cacheDir = Path.Combine(Accounts.CacheRoot, @"Cache\Google", user);
            var again = new TaskService(user, new JsonObjectCache(cacheDir, JsonObjectCache.CacheMode.UseTempCache, "cache"));
            Assert.Equal("Kept", again.GetTask(id, null).Title);
            again.ResetCache();
            // After ResetCache the same lookup returns null.
            Assert.Null(again.GetTask(id, null, false));
            again.FlushCache();
            // FlushCache removes the cache folder itself, not just its entries.
            Assert.False(Directory.Exists(cacheDir));
        }

        [Fact]
        public void SignsInAndOutInTheBrowser()
        {
            var user = Accounts.NewUser();
            var tasks = Accounts.Tasks(user);
            // A user from Accounts.NewUser starts out authorized.
            Assert.True(tasks.IsAuthorized(user));
            tasks.Authenticate();
            tasks.Unauthorize(user);
            Assert.False(tasks.IsAuthorized(user));
            // Once unauthorized, a fresh instance for that user fails in Authenticate.
            Assert.Throws<Exception>(() => TaskService.CreateInstance(Accounts.CacheRoot, user).Authenticate());
            Assert.Equal("Missing required username", Assert.Throws<Exception>(() => TaskService.CreateInstance(Accounts.CacheRoot, user).Initialize("")).Message);
        }

        [Fact]
        public void RefreshFollowsChangesMadeElsewhere()
        {
            var user = Accounts.NewUser();
            var here = Accounts.Tasks(user);
            // The second service has its own cache root, so its writes reach the first only
            // through the server and RefreshCache.
            var elsewhere = Accounts.Tasks(user, Path.Combine(Accounts.CacheRoot, "elsewhere"));
            var list = elsewhere.InserTaskList(new TaskList { Title = "Errands" });
            var inserted = elsewhere.InsertTask(Enumerable.Range(0, 5).Select(i => new Task { Title = "Task " + i, Parent = list.Id }).ToList());

            here.RefreshCache();
            // Two lists: the default one plus "Errands".
            Assert.Equal(2, here.GetTaskLists().Count);
            Assert.Equal(5, here.GetTasks(list.Id).Count);

            elsewhere.DeleteTasks(new List<Task> { inserted[0].Item });
            // Without this refresh the first service would still count five tasks.
            here.RefreshCache();
            Assert.Equal(4, here.GetTasks(list.Id).Count);
            Assert.Null(here.GetTask(inserted[0].Item.Id, null));
        }

        [Fact]
        public void ReadsTasksFromTheCache()
        {
            var user = Accounts.NewUser();
            var tasks = Accounts.Tasks(user);
            var listId = DefaultList(tasks);
            // Midnight UTC, so the FindTask check below can pass a time five hours later.
            var due = new DateTime(2026, 3, 2, 0, 0, 0, DateTimeKind.Utc);
            var inserted = tasks.InsertTask(new List<Task>
            {
                new Task { Title = "Plain", Parent = listId, Due = due },
                new Task { Title = "Hidden", Parent = listId, Hidden = true },
                new Task { Title = "Shown", Parent = listId, Hidden = false }
            });
            var plainId = inserted.Single(x => x.Item.Title == "Plain").Item.Id;

            Assert.Equal("Plain", tasks.GetTask(plainId, listId).Title);
            // With null as list id the task is found in any list, and Parent carries the list it
            // belongs to.
            Assert.Equal(listId, tasks.GetTask(plainId, null).Parent);
            // No Hidden value always shows; otherwise Hidden must equal the filter.
            Assert.Equal(new[] { "Plain", "Shown" }, tasks.GetTasks(listId).Select(x => x.Title).OrderBy(x => x));
            // A null list id searches every list; true keeps tasks with Hidden unset or true.
            Assert.Equal(new[] { "Hidden", "Plain" }, tasks.GetTasks(null, true).Select(x => x.Title).OrderBy(x => x));
            // The title is matched regardless of case; a due time five hours after the stored one
            // still matches, while a null due time matches nothing.
            Assert.Single(tasks.FindTask(listId, "plain", due.AddHours(5), false));
            Assert.Empty(tasks.FindTask(listId, "plain", null, false));
        }

        [Fact]
        public void MovingATaskInsertsItInTheNewListAndDeletesItFromTheOld()
        {
            var user = Accounts.NewUser();
            var tasks = Accounts.Tasks(user);
            var from = DefaultList(tasks);
            var to = tasks.InserTaskList(new TaskList { Title = "Other" }).Id;
            var task = tasks.InsertTask(new List<Task> { new Task { Title = "Moving", Parent = from } }).Single().Item;
            var oldId = task.Id;

            task.Parent = to;
            // Changing Parent makes UpdateTask insert a new task in the target list and delete the
            // original from the old one.
            var results = tasks.UpdateTask(new List<Task> { task });
            Assert.Equal(BatchStatusCode.OK, results[0].Status);
            // results[0] is the insert, with Ref holding the old id; results[1] is the deletion of
            // the old task, reported GONE.
            Assert.Equal(oldId, results[0].Ref);
            Assert.Equal(oldId, results[1].Item.Id);
            Assert.Equal(BatchStatusCode.GONE, results[1].Status);
            Assert.Empty(tasks.GetTasks(from));
            Assert.Equal(results[0].Item.Id, tasks.GetTasks(to).Single().Id);
        }

        [Fact]
        public void UpdatesInBatchesOfTwentyFiveAndCachesEachInItsList()
        {
            var user = Accounts.NewUser();
            var tasks = Accounts.Tasks(user);
            var listId = DefaultList(tasks);
            // 27 tasks fill one batch of 25 and spill two into a second.
            var inserted = tasks.InsertTask(Enumerable.Range(0, 27).Select(i => new Task { Title = "Task " + i, Parent = listId }).ToList()).Select(x => x.Item).ToList();

            inserted.ForEach(x => x.Title += ", done");
            var results = tasks.UpdateTask2(inserted);
            // Results come back in the same order as the input.
            Assert.Equal(inserted.Select(x => x.Id), results.Select(x => x.Item.Id));
            Assert.Equal(27, tasks.GetTasks(listId).Count(x => x.Title.EndsWith(", done")));
        }

        [Fact]
        public void ManagesTaskLists()
        {
            var user = Accounts.NewUser();
            var tasks = Accounts.Tasks(user);
            DefaultList(tasks);
            var list = tasks.InserTaskList(new TaskList { Title = "Errands" });
            // FindTaskList matches the title regardless of case.
            Assert.Equal(list.Id, tasks.FindTaskList("errands").Id);

            tasks.UpdateTaskList(new TaskList { Id = list.Id, Title = "Chores" });
            // The refresh precedes the lookup by id, which the test expects to return the new
            // title.
            tasks.RefreshCache();
            Assert.Equal("Chores", tasks.FindTaskListById(list.Id).Title);

            var task = tasks.InsertTask(new List<Task> { new Task { Title = "Left behind", Parent = list.Id } }).Single().Item;
            // Deleting the list also takes this task off the server.
            tasks.DeleteTaskList(list.Id);
            Assert.Null(tasks.FindTaskList("Chores"));
            // Its tasks went with it: deleting one is answered 404 and drops it from the cache.
            Assert.Equal(BatchStatusCode.NOT_FOUND, tasks.DeleteTasks(new List<Task> { task }).Single().Status);
            // The cache no longer holds the task under its old list.
            Assert.Null(tasks.GetTask(task.Id, list.Id));
        }
    }
}
