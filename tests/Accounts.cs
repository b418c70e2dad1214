/*
 * Makes a unique address under example.com for each test, so that no two tests share an account on
 * the server. It builds a calendar or task service for that address over a cache folder, the
 * shared one under the temporary directory unless another is given, sets it to native sign-in and
 * initializes it for that user.
 */
using System;
using System.IO;
using GoogleLib.Service;

namespace GoogleLib.Tests
{
    /// <summary>
    /// New accounts on the stand-in server, signed in as a program signs them in.
    /// </summary>
    static class Accounts
    {
        public static readonly string CacheRoot = Path.Combine(Path.GetTempPath(), "GoogleLibTests");

        public static string NewUser()
        {
            return Guid.NewGuid().ToString("N") + "@example.com";
        }

        public static CalendarService Calendar(string user, string cacheRoot = null)
        {
            var calendar = CalendarService.CreateInstance(cacheRoot ?? CacheRoot, user);
            calendar.AuthMode = AuthMode.Native;
            calendar.Initialize(user);
            return calendar;
        }

        public static TaskService Tasks(string user, string cacheRoot = null)
        {
            var tasks = TaskService.CreateInstance(cacheRoot ?? CacheRoot, user);
            tasks.AuthMode = AuthMode.Native;
            tasks.Initialize(user);
            return tasks;
        }
    }
}
