// Stand-in for the Google.Apis.Tasks.v1 client library, which no registry here serves: only the
// members that GoogleLib and its example use, on the served Google.Apis, so that requests and batches
// go over HTTP to the real Google URLs as the real library's do.
using System;
using System.Collections.Generic;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;
using Newtonsoft.Json;

namespace Google.Apis.Tasks.v1
{
    /// <summary>
    /// As with the calendar stub, the requests here carry no standard parameters such as fields or
    /// quotaUser.
    /// </summary>
    public class TasksService : BaseClientService
    {
        public TasksService(Initializer initializer) : base(initializer)
        {
            Tasklists = new TasklistsResource(this);
            Tasks = new TasksResource(this);
        }

        public override string Name => "tasks";
        public override string BaseUri => "https://tasks.googleapis.com/";
        public override string BasePath => "";
        public override string BatchUri => "https://tasks.googleapis.com/batch";
        public override string BatchPath => "batch";
        public override IList<string> Features => new string[0];

        public class Scope
        {
            public static string Tasks = "https://www.googleapis.com/auth/tasks";
        }

        public virtual TasklistsResource Tasklists { get; }
        public virtual TasksResource Tasks { get; }
    }

    public class TasklistsResource
    {
        readonly IClientService service;

        public TasklistsResource(IClientService service) { this.service = service; }

        public virtual ListRequest List() => new ListRequest(service);
        public virtual InsertRequest Insert(Data.TaskList body) => new InsertRequest(service, body);
        public virtual UpdateRequest Update(Data.TaskList body, string tasklist) => new UpdateRequest(service, body, tasklist);
        public virtual DeleteRequest Delete(string tasklist) => new DeleteRequest(service, tasklist);

        public class ListRequest : StandInRequest<Data.TaskLists>
        {
            public ListRequest(IClientService service) : base(service, "GET", "tasks/v1/users/@me/lists") { }

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public virtual string PageToken { get; set; }
        }

        public class InsertRequest : StandInRequest<Data.TaskList>
        {
            public InsertRequest(IClientService service, Data.TaskList body) : base(service, "POST", "tasks/v1/users/@me/lists", body) { }
        }

        public class UpdateRequest : StandInRequest<Data.TaskList>
        {
            public UpdateRequest(IClientService service, Data.TaskList body, string tasklist)
                : base(service, "PUT", "tasks/v1/users/@me/lists/{tasklist}", body) { Tasklist = tasklist; }

            [RequestParameter("tasklist", RequestParameterType.Path)]
            public virtual string Tasklist { get; private set; }
        }

        public class DeleteRequest : StandInRequest<string>
        {
            public DeleteRequest(IClientService service, string tasklist)
                : base(service, "DELETE", "tasks/v1/users/@me/lists/{tasklist}") { Tasklist = tasklist; }

            [RequestParameter("tasklist", RequestParameterType.Path)]
            public virtual string Tasklist { get; private set; }
        }
    }

    /// <summary>
    /// There are no Get, Patch, Move or Clear requests here, unlike the real TasksResource.
    /// </summary>
    public class TasksResource
    {
        readonly IClientService service;

        public TasksResource(IClientService service) { this.service = service; }

        public virtual ListRequest List(string tasklist) => new ListRequest(service, tasklist);
        public virtual InsertRequest Insert(Data.Task body, string tasklist) => new InsertRequest(service, body, tasklist);
        public virtual UpdateRequest Update(Data.Task body, string tasklist, string task) => new UpdateRequest(service, body, tasklist, task);
        public virtual DeleteRequest Delete(string tasklist, string task) => new DeleteRequest(service, tasklist, task);

        /// <summary>
        /// The real ListRequest also has parameters such as ShowCompleted, DueMin, DueMax and
        /// MaxResults.
        /// </summary>
        public class ListRequest : StandInRequest<Data.Tasks>
        {
            public ListRequest(IClientService service, string tasklist)
                : base(service, "GET", "tasks/v1/lists/{tasklist}/tasks") { Tasklist = tasklist; }

            [RequestParameter("tasklist", RequestParameterType.Path)]
            public virtual string Tasklist { get; private set; }
            [RequestParameter("showDeleted", RequestParameterType.Query)]
            public virtual bool? ShowDeleted { get; set; }
            [RequestParameter("showHidden", RequestParameterType.Query)]
            public virtual bool? ShowHidden { get; set; }
            /// <summary>Lower bound of a task's last modification time, RFC 3339.</summary>
            [RequestParameter("updatedMin", RequestParameterType.Query)]
            public virtual string UpdatedMin { get; set; }
            [RequestParameter("pageToken", RequestParameterType.Query)]
            public virtual string PageToken { get; set; }
        }

        public class InsertRequest : StandInRequest<Data.Task>
        {
            public InsertRequest(IClientService service, Data.Task body, string tasklist)
                : base(service, "POST", "tasks/v1/lists/{tasklist}/tasks", body) { Tasklist = tasklist; }

            [RequestParameter("tasklist", RequestParameterType.Path)]
            public virtual string Tasklist { get; private set; }
        }

        public class UpdateRequest : StandInRequest<Data.Task>
        {
            public UpdateRequest(IClientService service, Data.Task body, string tasklist, string task, string httpMethod = "PUT")
                : base(service, httpMethod, "tasks/v1/lists/{tasklist}/tasks/{task}", body)
            {
                Tasklist = tasklist;
                Task = task;
            }

            [RequestParameter("tasklist", RequestParameterType.Path)]
            public virtual string Tasklist { get; private set; }
            [RequestParameter("task", RequestParameterType.Path)]
            public virtual string Task { get; private set; }
        }

        /// <summary>
        /// As in the calendar stub, DeleteRequest derives from UpdateRequest here, unlike the real
        /// class.
        /// </summary>
        public class DeleteRequest : UpdateRequest
        {
            public DeleteRequest(IClientService service, string tasklist, string task) : base(service, null, tasklist, task, "DELETE") { }
        }
    }
}

namespace Google.Apis.Tasks.v1.Data
{
    /// <summary>
    /// The real Task also has Status, Notes, Completed, Updated and Position, which replies lose
    /// here, so a task sent back by an update goes without them; the real Due is an RFC 3339
    /// string, not a DateTime.
    /// </summary>
    public class Task
    {
        [JsonProperty("id")]
        public virtual string Id { get; set; }
        [JsonProperty("title")]
        public virtual string Title { get; set; }
        [JsonProperty("parent")]
        public virtual string Parent { get; set; }
        [JsonProperty("due")]
        public virtual DateTime? Due { get; set; }
        [JsonProperty("deleted")]
        public virtual bool? Deleted { get; set; }
        [JsonProperty("hidden")]
        public virtual bool? Hidden { get; set; }
    }

    public class TaskList
    {
        [JsonProperty("id")]
        public virtual string Id { get; set; }
        [JsonProperty("title")]
        public virtual string Title { get; set; }
    }

    public class TaskLists
    {
        [JsonProperty("items")]
        public virtual IList<TaskList> Items { get; set; }
        [JsonProperty("nextPageToken")]
        public virtual string NextPageToken { get; set; }
    }

    public class Tasks
    {
        [JsonProperty("items")]
        public virtual IList<Task> Items { get; set; }
        [JsonProperty("nextPageToken")]
        public virtual string NextPageToken { get; set; }
    }
}
