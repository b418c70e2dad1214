/*
 * Keeps a local cache of Google Tasks lists and tasks in step with the user's account and writes
 * local changes back through the Tasks API. Initialize must run first: it gets an OAuth credential
 * whose token is stored under the user-name key, and every later API call builds its service from
 * that credential. RefreshCache pulls the lists and, per list, the tasks changed since the last
 * sync into cache groups keyed by list id. The read methods then answer from that cache.
 * UpdateTask, InsertTask and DeleteTasks send batched requests and update the cache from each
 * response.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Http;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Tasks.v1;
using Google.Apis.Tasks.v1.Data;
using Google.Apis.Util.Store;
using ObjectCache;

namespace GoogleLib.Service
{
    /// <summary>
    /// Holds one user's credential, token store and cache; tasks are cached with their list id in
    /// Parent, and the write methods rely on that to pick the target list.
    /// </summary>
    public class TaskService : IDisposable
    {
        /// <summary>
        /// Stays null until Initialize gets a credential; Authenticate checks it, and every API
        /// call is built from it.
        /// </summary>
        private BaseClientService.Initializer _authenticator;
        private JsonObjectCache _cache;
        private string _userName;
        private FileDataStore _dataStore;
        private string _userNameKey;

        public AuthMode AuthMode { get; set; }
        public void ResetCache()
        {
            _cache.ResetCache();
        }
        /// <summary>
        /// Removes the cache directory and everything under it from disk, whereas ResetCache leaves
        /// that work to the cache object.
        /// </summary>
        public void FlushCache()
        {
            if (Directory.Exists(_cache.CacheDir))
                Directory.Delete(_cache.CacheDir, true);
        }

        public static TaskService CreateInstance(string cacheDir, string userName, string appName = "gSyncit", bool fipsComplaint = false)
        {
            // Path.Combine throws on a null argument, so a missing user name becomes an empty
            // string instead.
            if (userName == null)
            {
                userName = "";
            }

            return new TaskService(new JsonObjectCache(Path.Combine(cacheDir, @"Cache\Google", userName),
                JsonObjectCache.CacheMode.UseTempCache, "cache")
                {
                    fipsCompliance = fipsComplaint
                }, appName);

        }

        /// <summary>
        /// Does not authorize; API methods fail until Initialize sets the credential.
        /// </summary>
        public TaskService(JsonObjectCache cache,string appName="gSyncit")
        {
            AuthMode = Service.AuthMode.InternetExplorer;
            _cache = cache;
            _cache.ObjectType = JsonObjectCache.CacheObjectType.Memory;
            _dataStore = new FileDataStore(appName);
        }

        /// <summary>
        /// Same as the other constructor but runs Initialize at once, so it throws
        /// AuthorizationFailed when authorization fails.
        /// </summary>
        public TaskService(string userName, JsonObjectCache objectCache, string appName = "gSyncit")
        {
            AuthMode = Service.AuthMode.InternetExplorer;
            _cache = objectCache;
            _cache.ObjectType = JsonObjectCache.CacheObjectType.Memory;
            Initialize(userName, appName);
        }

        /// <summary>
        /// Throws on an empty user name, then blocks until the OAuth flow returns a credential,
        /// which is read from the token store when one is already saved there.
        /// </summary>
        public void Initialize(string userName, string appName = "gSyncit")
        {
            if (string.IsNullOrEmpty(userName))
                throw new Exception("Missing required username");

            _userName = userName;
            _userNameKey = userName + "@Google.Api.Tasks";

            _dataStore = new FileDataStore(appName);

            var clientSecrets = new ClientSecrets()
            {
                ClientId = KeyChain.ClientID,
                ClientSecret = KeyChain.SecretKey
            };

            UserCredential creds = null;
            try
            {
                // The user name goes to the code receiver, and the key names the token entry in
                // the data store.
                creds = AuthorizeAsyncCore(clientSecrets, new[] { TasksService.Scope.Tasks },
                    _userName,_userNameKey, CancellationToken.None, AuthMode, _dataStore);
                // A null credential leaves _authenticator null, so Authenticate later reports the
                // service as not initialized.
                if (creds == null)
                    return;
            }
            catch(AggregateException ex)
            {
                // Wait wraps failures in an AggregateException; only the first inner message is
                // kept.
                throw new AuthorizationFailed(ex.InnerExceptions[0].Message);
            }
            catch(Exception ex)
            {
                throw new AuthorizationFailed(ex.Message);
            }
            
            // ApplicationName is fixed here and does not take the appName argument.
            _authenticator = new BaseClientService.Initializer
            {
                HttpClientInitializer = creds,
                ApplicationName = "gSyncit"
            };
        }

        /// <summary>
        /// Runs the installed-app authorization flow synchronously and returns the stored or newly
        /// obtained credential.
        /// </summary>
        static UserCredential AuthorizeAsyncCore(ClientSecrets clientSecrets, IEnumerable<string> scopes, string email,string user,
            CancellationToken taskCancellationToken, AuthMode authMode,
            IDataStore dataStore = null)
        {
            var flow = new GoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer
            {
                ClientSecrets = clientSecrets,
                Scopes = scopes,
                DataStore = dataStore
            });

            var broker = new AuthorizationCodeInstalledApp(flow, new NativeServiceCodeReceiver() { Username = email, AuthMode = authMode });
            var result = broker.AuthorizeAsync(user, taskCancellationToken);
            // Blocks the calling thread; any failure in the flow surfaces as an
            // AggregateException, which Initialize unwraps.
            result.Wait();
            return result.Result;
        }

        /// <summary>
        /// Deletes the saved token, so the next Initialize for this user has to authorize again.
        /// </summary>
        public void Unauthorize(string userName)
        {
            _dataStore.DeleteAsync<TokenResponse>(userName + "@Google.Api.Tasks").Wait();
        }

        /// <summary>
        /// Reports only whether a token is stored under the user's key; it makes no network call.
        /// </summary>
        public bool IsAuthorized(string userName)
        {
            if (string.IsNullOrEmpty(userName))
                return false;

            var result = _dataStore.GetAsync<TokenResponse>(userName + "@Google.Api.Tasks");
            return (result != null && result.Result != null);
        }

        /// <summary>
        /// Confirms the credential works by listing task lists; an API error propagates to the
        /// caller.
        /// </summary>
        public void Authenticate()
        {
            if (_authenticator == null)
                throw new Exception("Service not initialized");

            var service = new TasksService(_authenticator);
            service.Tasklists.List().Execute();
        }

        public void RefreshCache()
        {
            // On the first run there is no stored state, so LastSync is null and every list is
            // fetched in full.
            var syncState = _cache.GetObject<SyncState>("Sync.Tasks", "#sync", true) 
                ?? new SyncState();

            if (IsAuthorized(_userName))
            {
                // The list group is emptied first so that GetTaskLists below misses the cache and
                // reloads the lists from the API.
                _cache.RemoveAllObjects<TaskList>("#tasklist");

                var syncTime = DateTime.UtcNow;
                var tasklists = GetTaskLists();
                foreach (var list in tasklists)
                {
                    _cache.AddObject(list.Id, list, "#tasklist");
                    // Deleted and hidden tasks are asked for too, so deletions since LastSync can
                    // be removed from the cache.
                    GetTasks(list.Id, true, true, syncState.LastSync);
                }

                // The sync time is stored only after every list has been fetched, so an exception
                // mid-loop leaves the previous time and the next refresh fetches those changes
                // again. It is the time the fetching began, so a change made meanwhile is fetched
                // next time.
                syncState.LastSync = syncTime;
                _cache.AddObject("Sync.Tasks", syncState, "#sync");
            }

            // Runs whether or not the refresh happened, so cached tasks under "@default" never
            // outlive a refresh.
            _cache.RemoveAllObjects<Google.Apis.Tasks.v1.Data.Task>("@default");
        }

        /// <summary>
        /// Returns the cached lists if there are any, otherwise loads every page from the API into
        /// the cache and returns the cached copy.
        /// </summary>
        public List<TaskList> GetTaskLists()
        {
            var taskLists = _cache.GetObjects<TaskList>("#tasklist");
            if (taskLists.Count > 0)
                return taskLists;

            var service = new TasksService(_authenticator);
            var request = service.Tasklists.List();
            TaskLists result = null;

            // Each pass takes one page; the loop ends on a null page token or on a page without
            // items.
            do
            {
                result = request.Execute();
                if (result.Items == null)
                    break;

                foreach (var taskList in result.Items)
                {
                    _cache.AddObject(taskList.Id, taskList, "#tasklist");
                }

                // Setting the token makes the next Execute fetch the following page.
                request.PageToken = result.NextPageToken;

            }while (result.NextPageToken != null);

            return _cache.GetObjects<TaskList>("#tasklist");
        }

        /// <summary>
        /// With a list id this is a single cache lookup; without one it tries each list in turn and
        /// returns the first task found.
        /// </summary>
        public Google.Apis.Tasks.v1.Data.Task GetTask(string taskId,string listId, bool useCache = true)
        {
            if (!string.IsNullOrEmpty(listId))
                return _cache.GetObject<Google.Apis.Tasks.v1.Data.Task>(taskId, listId, useCache);

            // GetTaskLists may call the API if no lists are cached.
            foreach (var list in GetTaskLists())
            {
                var task = _cache.GetObject<Google.Apis.Tasks.v1.Data.Task>(taskId, list.Id, useCache);
                if (task != null)
                {
                    // The id of the list where the task was found is put in Parent, which
                    // UpdateTask compares to see whether a task changed lists.
                    task.Parent = list.Id;
                    return task;
                }
            }

            return null;
        }

        public List<Google.Apis.Tasks.v1.Data.Task> GetTasks(string listId,bool includeHidden=false)
        {
            if (string.IsNullOrEmpty(listId) || listId == "@default")
            {
                var results = new List<Google.Apis.Tasks.v1.Data.Task>();
                GetTaskLists().ForEach(x =>
                {
                    // A task with no Hidden value always passes; otherwise Hidden must equal
                    // includeHidden, so false yields visible tasks and true yields hidden ones.
                    results.AddRange(_cache.GetObjects<Google.Apis.Tasks.v1.Data.Task>(x.Id).Where(y => y.Hidden == null || y.Hidden.Value == includeHidden));
                });

                // Tasks inserted into "@default" are cached under that name, not under a real list
                // id, so they are added separately.
                results.AddRange(_cache.GetObjects<Google.Apis.Tasks.v1.Data.Task>("@default").Where(y => y.Hidden == null || y.Hidden.Value == includeHidden));

                return results;
            }

            // Same Hidden rule for a single list.
            return _cache.GetObjects<Google.Apis.Tasks.v1.Data.Task>(listId)
                .Where(x => x.Hidden == null || x.Hidden.Value == includeHidden).ToList();
        }

        /// <summary>
        /// Fetches one list's tasks page by page into the cache, optionally only those changed
        /// since modifiedSince, and returns the whole cached list group.
        /// </summary>
        private List<Google.Apis.Tasks.v1.Data.Task> GetTasks(string listId,bool showDeleted,bool showHidden, DateTime? modifiedSince)
        {
            var service = new TasksService(_authenticator);
            var request = service.Tasks.List(listId);
            request.ShowDeleted = showDeleted;
            request.ShowHidden = showHidden;
            // The time is written with a literal Z, so it must already be UTC; RefreshCache passes
            // a value taken from DateTime.UtcNow.
            if(modifiedSince.HasValue)
                request.UpdatedMin = modifiedSince.Value.ToString("yyyy'-'MM'-'dd'T'HH:mm:ss'Z'",DateTimeFormatInfo.InvariantInfo);
            Google.Apis.Tasks.v1.Data.Tasks result = null;

            do
            {
                result = request.Execute();
                if (result.Items == null)
                    break;

                foreach (var task in result.Items)
                {
                    task.Parent = listId;
                    _cache.AddObject(task.Id, task, listId);

                    // Tasks reported as deleted leave the cache, so a deletion seen by the
                    // incremental fetch reaches the local copy.
                    if(task.Deleted.HasValue && task.Deleted.Value)
                        _cache.RemoveObject<Google.Apis.Tasks.v1.Data.Task>(task.Id, listId);

                    if (task.Deleted.HasValue && task.Deleted.Value)
                        continue;

                    _cache.AddObject(task.Id, task, listId);
                }

                request.PageToken = result.NextPageToken;

            } while (result.NextPageToken != null);

            return _cache.GetObjects<Google.Apis.Tasks.v1.Data.Task>(listId);
        }

        /// <summary>
        /// A task whose current list differs from its Parent is moved by inserting a copy into the
        /// new list and deleting the old one; the others are updated in place.
        /// </summary>
        public List<SyncResult<Google.Apis.Tasks.v1.Data.Task>> UpdateTask(List<Google.Apis.Tasks.v1.Data.Task> tasks, string listId=null)
        {
            var movedTasks = new List<Google.Apis.Tasks.v1.Data.Task>();
            var insertTasks = new List<SyncObject<Google.Apis.Tasks.v1.Data.Task>>();
            var updateTasks = new List<Google.Apis.Tasks.v1.Data.Task>();

            foreach (var task in tasks)
            {
                // Reads uncached so the list holding the task is current; a task that is not found
                // falls through to a plain update.
                var oldTask = GetTask(task.Id, null, false);//perform a full query

                // Example: cached under list A with Parent now B gives an insert into B
                // referencing the old id, plus a delete from A.
                if (oldTask != null && oldTask.Parent != task.Parent)
                {
                    movedTasks.Add(oldTask);
                    insertTasks.Add(new SyncObject<Google.Apis.Tasks.v1.Data.Task>()
                    {
                        Item = task,
                        Ref = oldTask.Id
                    });
                    continue;
                }
                updateTasks.Add(task);
            }

            var results = new List<SyncResult<Google.Apis.Tasks.v1.Data.Task>>();

            if (updateTasks.Any())
            {
                results.AddRange(UpdateTask2(updateTasks, listId));
            }

            if (insertTasks.Any())
            {
                results.AddRange(InsertTask(insertTasks));
            }

            // Deletes run after the inserts, whatever their results.
            if (movedTasks.Any())
            {
                var deleteResults = DeleteTasks(movedTasks);
                // Delete results are marked GONE so the caller can tell moved-away originals from
                // the new copies.
                deleteResults.ForEach(x => x.Status = BatchStatusCode.GONE);
                results.AddRange(deleteResults);
            }

            return results;
        }

        public List<SyncResult<Google.Apis.Tasks.v1.Data.Task>> UpdateTask2(List<Google.Apis.Tasks.v1.Data.Task> tasks, string listId = null)
        {
            var service = new TasksService(_authenticator);
            var request = new BatchRequest(service);
            var results = new List<SyncResult<Google.Apis.Tasks.v1.Data.Task>>();
            var queuedTask = new List<Google.Apis.Tasks.v1.Data.Task>();
            var parentIds = new List<string>();
            foreach (var task in tasks)
            {
                // The listId argument is overwritten here, so the target list always comes from
                // each task's Parent.
                listId = task.Parent;
                if (string.IsNullOrEmpty(listId))
                    listId = "@default";
                // Parent carries the list id only locally; clearing it keeps that value out of the
                // request body.
                task.Parent = null;
                queuedTask.Add(task);
                parentIds.Add(listId);

                // The callback's index i points into parentIds, which is why parentIds is cleared
                // together with each sent batch.
                request.Queue<Google.Apis.Tasks.v1.Data.Task>(service.Tasks.Update(task, listId,task.Id), (content, error, i, message) =>
                {
                    results.Add(new SyncResult<Google.Apis.Tasks.v1.Data.Task>()
                    {
                        Item = content,
                        Error = error,
                        Message = message.StatusCode.ToString(),
                        Index = i,
                        Status = (BatchStatusCode)message.StatusCode
                    });

                    if (error == null)
                    {
                        // The server's copy has no list id in Parent, so the queued list id is
                        // restored before caching.
                        content.Parent = parentIds[i];
                        if (string.IsNullOrEmpty(content.Parent))
                            content.Parent = "@default";
                        _cache.AddObject(content.Id, content, content.Parent);
                    }
                });

                // At 25 queued requests the batch is sent and waited on, then a new batch starts;
                // results gather across all batches in send order.
                if (queuedTask.Count == 25)
                {
                    var getResultsTask = request.ExecuteAsync();
                    getResultsTask.Wait();
                    queuedTask.Clear();
                    parentIds.Clear();
                    request = new BatchRequest(service);
                }
            }

            // Sends the last partial batch; with an empty input nothing is sent and the result
            // list is empty.
            if (queuedTask.Count > 0)
            {
                var getResultsTask = request.ExecuteAsync();
                getResultsTask.Wait();
            }

            return results;
        }

        /// <summary>
        /// Wraps each task with its current id as Ref, so callers can match each new server id to
        /// the original.
        /// </summary>
        public List<SyncResult<Google.Apis.Tasks.v1.Data.Task>> InsertTask(List<Google.Apis.Tasks.v1.Data.Task> tasks)
        {
            var list = new List<SyncObject<Google.Apis.Tasks.v1.Data.Task>>();
            tasks.ForEach(x =>
            {
                list.Add(new SyncObject<Google.Apis.Tasks.v1.Data.Task>()
                {
                    Item = x,
                    Ref = x.Id
                });
            });
            return InsertTask(list);
        }

        public List<SyncResult<Google.Apis.Tasks.v1.Data.Task>> InsertTask(List<SyncObject<Google.Apis.Tasks.v1.Data.Task>> tasks)
        {
            var service = new TasksService(_authenticator);
            var request = new BatchRequest(service);
            var results = new List<SyncResult<Google.Apis.Tasks.v1.Data.Task>>();
            var taskRefId = new List<string>();
            var parentIds = new List<string>();
            foreach (var pair in tasks)
            {
                string listId = pair.Item.Parent;
                if (string.IsNullOrEmpty(listId))
                    listId = "@default";
                // Id is cleared so the server assigns a new one; Ref keeps the old id for the
                // result.
                pair.Item.Id = null;
                pair.Item.Parent = null;
                taskRefId.Add(pair.Ref);
                parentIds.Add(listId);

                request.Queue<Google.Apis.Tasks.v1.Data.Task>(service.Tasks.Insert(pair.Item, listId), (content, error, i, message) =>
                {
                    results.Add(new SyncResult<Google.Apis.Tasks.v1.Data.Task>()
                    {
                        Ref = taskRefId[i],
                        Item = content,
                        Error = error,
                        Message = message.StatusCode.ToString(),
                        Index = i,
                        Status = (BatchStatusCode)message.StatusCode
                    });

                    if (error == null)
                    {
                        content.Parent = parentIds[i];
                        if(string.IsNullOrEmpty(content.Parent))
                            content.Parent = "@default";
                        _cache.AddObject(content.Id, content, content.Parent);
                    }
                });

                // Ref and parent lists are cleared with each sent batch so callback index i keeps
                // lining up with them.
                if (taskRefId.Count == 25)
                {
                    var getResultsTask = request.ExecuteAsync();
                    getResultsTask.Wait();
                    taskRefId.Clear();
                    parentIds.Clear();
                    request = new BatchRequest(service);
                }
            }

            if (taskRefId.Count > 0)
            {
                var getResultsTask = request.ExecuteAsync();
                getResultsTask.Wait();
            }

            return results;
        }

        /// <summary>
        /// Deletes tasks in batches of 25, using Parent as the list id, so tasks must carry their
        /// list id as GetTask sets it.
        /// </summary>
        public List<SyncResult<Google.Apis.Tasks.v1.Data.Task>> DeleteTasks(List<Google.Apis.Tasks.v1.Data.Task> tasks)
        {
            var service = new TasksService(_authenticator);
            var request = new BatchRequest(service);
            var results = new List<SyncResult<Google.Apis.Tasks.v1.Data.Task>>();
            var queuedTask = new List<Google.Apis.Tasks.v1.Data.Task>();
            foreach (var task in tasks)
            {
                queuedTask.Add(task);
                // A delete response has no body, so the result item and Ref are taken from the
                // queued task at index i.
                request.Queue<Google.Apis.Tasks.v1.Data.Task>(service.Tasks.Delete(task.Parent, task.Id), (content, error, i, message) =>
                {
                    results.Add(new SyncResult<Google.Apis.Tasks.v1.Data.Task>()
                    {
                        Item = queuedTask[i],
                        Error = error,
                        Message = message.StatusCode.ToString(),
                        Index = i,
                        Status = (BatchStatusCode)message.StatusCode,
                        Ref = queuedTask[i].Id
                    });

                    // Not found and gone count as removed too, so a task already deleted on the
                    // server also leaves the cache.
                    if (error == null || error.Code == (int)HttpStatusCode.NotFound 
                        || error.Code == (int)HttpStatusCode.Gone)
                    {
                        //delete cached objects
                        _cache.RemoveObject<Google.Apis.Tasks.v1.Data.Task>(queuedTask[i].Id, queuedTask[i].Parent);
                    }
                });

                if (queuedTask.Count == 25)
                {
                    var getResultsTask = request.ExecuteAsync();
                    getResultsTask.Wait();
                    queuedTask.Clear();
                    request = new BatchRequest(service);
                }
            }

            if (queuedTask.Count > 0)
            {
                var getResultsTask = request.ExecuteAsync();
                getResultsTask.Wait();
            }

            return results;
        }

        /// <summary>
        /// Matches cached tasks by title, ignoring case, and by due date compared on the UTC
        /// calendar day.
        /// </summary>
        public List<Google.Apis.Tasks.v1.Data.Task> FindTask(string listid, string title, DateTime? utcDueDate,bool searchHidden)
        {
            var tasks = GetTasks(listid, searchHidden);
            var result = new List<Google.Apis.Tasks.v1.Data.Task>();
            foreach (var task in tasks)
            {
                if (String.Compare(task.Title, title, true) == 0)
                {
                    // Matches only if both due dates are missing or both fall on the same UTC day;
                    // a missing date on one side alone never matches.
                    if ((!utcDueDate.HasValue && !task.Due.HasValue) ||
                        (task.Due.HasValue && utcDueDate.HasValue &&
                        utcDueDate.Value.Date == task.Due.Value.ToUniversalTime().Date))
                    {
                        result.Add(task);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Sends the update and caches the list the server returns; the cache read beforehand does
        /// not affect the result.
        /// </summary>
        public Google.Apis.Tasks.v1.Data.TaskList UpdateTaskList(TaskList upsertTaskList)
        {
            var service = new TasksService(_authenticator);
            var taskList = _cache.GetObject<TaskList>(upsertTaskList.Id, "#tasklist", true);
            var updateReq = service.Tasklists.Update(upsertTaskList, upsertTaskList.Id);
            taskList = updateReq.Execute();
            _cache.AddObject(taskList.Id, taskList, "#tasklist");
            return taskList;
        }

        /// <summary>
        /// Caches the created list under the id the server assigns.
        /// </summary>
        public Google.Apis.Tasks.v1.Data.TaskList InserTaskList(TaskList upsertTaskList)
        {
            var service = new TasksService(_authenticator);
            var insertReq = service.Tasklists.Insert(upsertTaskList);
            var taskList = insertReq.Execute();
            _cache.AddObject(taskList.Id, taskList, "#tasklist");
            return taskList;
        }

        /// <summary>
        /// Removes the list entry from the cache only after the delete request succeeds; a failing
        /// Execute throws first.
        /// </summary>
        public string DeleteTaskList(string listId)
        {
            var service = new TasksService(_authenticator);
            var deleteReq = service.Tasklists.Delete(listId);
            var result = deleteReq.Execute();
            _cache.RemoveObject<TaskList>(listId, "#tasklist");
            return result;
        }

        /// <summary>
        /// Returns the first list whose title matches, ignoring case, or null.
        /// </summary>
        public Google.Apis.Tasks.v1.Data.TaskList FindTaskList(string title)
        {
            var taskLists = GetTaskLists();
            foreach (var taskList in taskLists)
            {
                if (String.Compare(taskList.Title, title, true) == 0)
                {

                    return taskList;
                }
            }

            return null;
        }

        /// <summary>
        /// Compares ids ignoring case and returns the first match, or null.
        /// </summary>
        public Google.Apis.Tasks.v1.Data.TaskList FindTaskListById(string id)
        {
            var taskLists = GetTaskLists();
            foreach (var taskList in taskLists)
            {
                if (String.Compare(taskList.Id, id, true) == 0)
                {

                    return taskList;
                }
            }

            return null;
        }

        #region IDisposable Support
        /// <summary>
        /// Disposing the instance disposes the cache it was given.
        /// </summary>
        public void Dispose()
        {
            _cache.Dispose();
        }

        #endregion
    }
}
