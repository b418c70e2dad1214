/*
 * Tests JsonObjectCache round trips. The first test fills a MultiFile cache, disposes it, and
 * opens a new instance on the same folder. That instance must return the last value stored under a
 * key, null for a missing key and an empty list for an unknown group. A UseTempCache instance on
 * that folder must see none of those objects. The second test checks that the Memory object type
 * hands back the stored instance when the last GetObject argument is true, and an equal but
 * distinct copy when it is false, while a MultiFile cache gives a new instance on every read.
 */
using System;
using System.IO;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Tasks.v1.Data;
using ObjectCache;
using Xunit;

namespace GoogleLib.Tests
{
    public class JsonObjectCacheTests
    {
        /// <summary>
        /// xUnit builds a new class instance per test, so each test gets its own GUID-named folder
        /// (format "N") under Accounts.CacheRoot.
        /// </summary>
        readonly string CacheDir = Path.Combine(Accounts.CacheRoot, Guid.NewGuid().ToString("N"));

        [Fact]
        public void ANewInstanceReadsBackWhatTheLastOneStored()
        {
            // This instance is disposed before the second one is created, so the reads below
            // cannot come from its in-memory state.
            using (var cache = new JsonObjectCache(CacheDir, JsonObjectCache.CacheMode.MultiFile, "cache"))
            {
                cache.AddObject("a", new TaskList { Id = "a", Title = "First" }, "#tasklist");
                cache.AddObject("a", new TaskList { Id = "a", Title = "Replaced" }, "#tasklist");
                // A different group and object type share the folder with the task lists.
                cache.AddObject("day", new EventDateTime { Date = "2026-03-02" }, "user@example.com");
            }

            using (var cache = new JsonObjectCache(CacheDir, JsonObjectCache.CacheMode.MultiFile, "cache"))
            {
                Assert.Equal("Replaced", cache.GetObject<TaskList>("a", "#tasklist", true).Title);
                Assert.Equal("2026-03-02", cache.GetObject<EventDateTime>("day", "user@example.com", true).Date);
                // A key never stored in a known group yields null, not an exception.
                Assert.Null(cache.GetObject<TaskList>("b", "#tasklist", true));
                Assert.Empty(cache.GetObjects<TaskList>("#unknown"));
            }
            // A cache of the other mode on the same folder keeps files of its own.
            Assert.Empty(new JsonObjectCache(CacheDir, JsonObjectCache.CacheMode.UseTempCache, "cache").GetObjects<TaskList>("#tasklist"));
        }

        [Fact]
        public void MemoryHandsOutLiveObjectsAndUseCacheFalseACopyFromDisk()
        {
            var memory = new JsonObjectCache(CacheDir, JsonObjectCache.CacheMode.UseTempCache, "cache") { ObjectType = JsonObjectCache.CacheObjectType.Memory };
            var list = new TaskList { Id = "a", Title = "Live" };
            memory.AddObject("a", list, "#tasklist");
            Assert.Same(list, memory.GetObject<TaskList>("a", "#tasklist", true));
            var copy = memory.GetObject<TaskList>("a", "#tasklist", false);
            Assert.NotSame(list, copy);
            Assert.Equal("Live", copy.Title);

            var json = new JsonObjectCache(CacheDir, JsonObjectCache.CacheMode.MultiFile, "json");
            json.AddObject("a", list, "#tasklist");
            Assert.NotSame(json.GetObject<TaskList>("a", "#tasklist", true), json.GetObject<TaskList>("a", "#tasklist", true));
        }
    }
}
