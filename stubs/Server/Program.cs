// Stand-in Google server, so that GoogleLib's jobs run on a machine that reaches no Google host. One
// process on 127.0.0.1 that clients use as their HTTPS proxy: it answers CONNECT by ending TLS with its
// own certificate, then serves the sign-in page (a plain stand-in that redirects at once with a fresh
// code), the token endpoint, the Calendar v3 and Tasks v1 calls that the client stand-ins make and
// their two batch endpoints, on data kept in memory for the run.
// Usage: mono GoogleServer.exe PORT CERTIFICATE.pfx
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GoogleServer
{
    class Reply
    {
        public int Status = 200;
        public string ContentType = "application/json; charset=UTF-8";
        public string Body = "";
        public string Location;
    }

    class Account
    {
        public List<JObject> CalendarList = new List<JObject>();
        public Dictionary<string, List<JObject>> Events = new Dictionary<string, List<JObject>>();
        public List<JObject> TaskLists = new List<JObject>();
        public Dictionary<string, List<JObject>> Tasks = new Dictionary<string, List<JObject>>();
    }

    static class Program
    {
        // Lists are answered in pages of this many items, so that paging runs on small input.
        const int PageSize = 4;
        // Sync tokens name the run that issued them; a token of an earlier run gets 410 Gone.
        static readonly string Run = Guid.NewGuid().ToString("N").Substring(0, 8);
        static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };
        /// <summary>
        /// The palette holds six event colours and no calendar map, whereas Google's colors answer
        /// gives both a calendar and an event palette.
        /// </summary>
        static readonly JObject Colors = JObject.Parse(@"{ 'kind': 'calendar#colors', 'event': {
            '1': { 'background': '#7986cb', 'foreground': '#1d1d1d' }, '2': { 'background': '#33b679', 'foreground': '#1d1d1d' },
            '3': { 'background': '#8e24aa', 'foreground': '#ffffff' }, '4': { 'background': '#e67c73', 'foreground': '#1d1d1d' },
            '5': { 'background': '#f6bf26', 'foreground': '#1d1d1d' }, '6': { 'background': '#f4511e', 'foreground': '#ffffff' } } }");

        static X509Certificate2 certificate;
        static long sequence;
        static Dictionary<string, Account> accounts = new Dictionary<string, Account>();
        static Dictionary<string, string[]> codes = new Dictionary<string, string[]>();
        static Dictionary<string, string> refreshTokens = new Dictionary<string, string>();
        static Dictionary<string, string> accessTokens = new Dictionary<string, string>();

        static void Main(string[] args)
        {
            certificate = new X509Certificate2(args[1], "");
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("Stand-in Google server on 127.0.0.1:" + args[0]);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Serves one connection: a CONNECT turns it into TLS to the named host, then one request is
        /// answered.
        /// </summary>
        static void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    string host = null;
                    string line;
                    while (!string.IsNullOrEmpty(line = ReadLine(stream)))
                    {
                        var request = line.Split(' ');
                        var headers = new Dictionary<string, string>();
                        string header;
                        while (!string.IsNullOrEmpty(header = ReadLine(stream)))
                            headers[header.Substring(0, header.IndexOf(':')).Trim().ToLowerInvariant()] = header.Substring(header.IndexOf(':') + 1).Trim();

                        if (request[0] == "CONNECT")
                        {
                            host = request[1].Split(':')[0];
                            Write(stream, "HTTP/1.1 200 Connection established\r\n\r\n");
                            var ssl = new SslStream(stream);
                            ssl.AuthenticateAsServer(certificate);
                            stream = ssl;
                            continue;
                        }

                        if (headers.ContainsKey("expect"))
                            Write(stream, "HTTP/1.1 100 Continue\r\n\r\n");
                        var body = new byte[headers.ContainsKey("content-length") ? int.Parse(headers["content-length"]) : 0];
                        for (int read = 0; read < body.Length; )
                            read += stream.Read(body, read, body.Length - read);

                        // The client library sends its JSON bodies gzipped.
                        if (headers.ContainsKey("content-encoding"))
                            using (var unzipped = new MemoryStream())
                            {
                                new GZipStream(new MemoryStream(body), CompressionMode.Decompress).CopyTo(unzipped);
                                body = unzipped.ToArray();
                            }

                        Reply reply;
                        lock (accounts)
                            reply = Handle(request[0], new Uri(request[1].StartsWith("/") ? "https://" + host + request[1] : request[1]), headers, Encoding.UTF8.GetString(body));
                        var bytes = Encoding.UTF8.GetBytes(reply.Body);
                        Write(stream, "HTTP/1.1 " + reply.Status + " " + (HttpStatusCode)reply.Status + "\r\nContent-Type: " + reply.ContentType
                            + "\r\nContent-Length: " + bytes.Length + "\r\nConnection: close" + (reply.Location == null ? "" : "\r\nLocation: " + reply.Location) + "\r\n\r\n");
                        stream.Write(bytes, 0, bytes.Length);
                        // Each answer closes its connection: under Mono an idle TLS connection holds a
                        // pool thread, and the clients' connections would starve the server's handshakes.
                        break;
                    }
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                }
            }
        }

        static Reply Handle(string method, Uri url, Dictionary<string, string> headers, string body)
        {
            if (url.Host == "accounts.google.com" && url.AbsolutePath == "/o/oauth2/v2/auth")
                return SignIn(HttpUtility.ParseQueryString(url.Query));
            if (url.Host == "oauth2.googleapis.com" && url.AbsolutePath == "/token")
                return Token(HttpUtility.ParseQueryString(body));

            string authorization, account = null;
            if (headers.TryGetValue("authorization", out authorization) && authorization.StartsWith("Bearer "))
                accessTokens.TryGetValue(authorization.Substring(7), out account);
            if (account == null)
                return Error(401, "Request had invalid authentication credentials.");

            if (url.AbsolutePath.StartsWith("/batch"))
                return Batch(accounts[account], headers["content-type"], body);
            return Api(accounts[account], method, url, body);
        }

        /// <summary>
        /// The sign-in page: the account is the login_hint, and the browser is sent straight back to the
        /// redirect_uri with a fresh code.
        /// </summary>
        static Reply SignIn(NameValueCollection query)
        {
            // No sign-in form, password or consent step is shown, and client_id, scope and
            // response_type are never read. Any address in login_hint becomes an account, and an
            // empty hint falls back to a fixed address, whereas Google asks the user to sign in
            // and rejects an unknown client.
            var email = string.IsNullOrEmpty(query["login_hint"]) ? "user@example.com" : query["login_hint"];
            if (!accounts.ContainsKey(email))
                accounts[email] = NewAccount(email);

            var code = NewId();
            codes[code] = new[] { email, query["redirect_uri"] };
            return new Reply
            {
                Status = 302,
                ContentType = "text/html",
                Location = query["redirect_uri"] + "?code=" + code + (query["state"] == null ? "" : "&state=" + Uri.EscapeDataString(query["state"]))
            };
        }

        /// <summary>
        /// Exchanges a code issued for the same redirect_uri, or a refresh token, for a bearer token.
        /// </summary>
        static Reply Token(NameValueCollection form)
        {
            string email = null;
            string[] grant;
            // client_id and client_secret are never checked, whereas Google's token endpoint
            // rejects a request without a known client.
            if (form["grant_type"] == "authorization_code" && codes.TryGetValue(form["code"] ?? "", out grant) && grant[1] == form["redirect_uri"])
            {
                codes.Remove(form["code"]);
                email = grant[0];
            }
            else if (form["grant_type"] == "refresh_token")
                refreshTokens.TryGetValue(form["refresh_token"] ?? "", out email);
            if (email == null)
                return new Reply { Status = 400, Body = "{\"error\":\"invalid_grant\",\"error_description\":\"Bad Request\"}" };

            // expires_in claims just under an hour, but an access token here never expires: Handle
            // accepts it for the whole run, whereas Google answers 401 once it lapses.
            var token = new JObject { ["access_token"] = NewId(), ["token_type"] = "Bearer", ["expires_in"] = 3599, ["scope"] = form["scope"] };
            accessTokens[(string)token["access_token"]] = email;
            if (form["grant_type"] == "authorization_code")
            {
                token["refresh_token"] = NewId();
                refreshTokens[(string)token["refresh_token"]] = email;
            }
            return Ok(token);
        }

        /// <summary>
        /// Runs each part of a multipart/mixed batch as a request of its own, and answers them in order.
        /// </summary>
        static Reply Batch(Account account, string contentType, string body)
        {
            var boundary = "--" + contentType.Substring(contentType.IndexOf("boundary=") + 9).Trim('"');
            var answer = new StringBuilder();
            int count = 0;
            foreach (var part in body.Replace("\r\n", "\n").Split(new[] { boundary }, StringSplitOptions.None).Skip(1).TakeWhile(x => !x.StartsWith("--")))
            {
                // The part's own headers, then the request line, its headers and its body.
                var request = part.Substring(part.IndexOf("\n\n") + 2);
                var end = request.IndexOf("\n\n");
                var line = request.Split('\n')[0].Split(' ');
                var reply = Api(account, line[0], new Uri(line[1]), end < 0 ? "" : request.Substring(end + 2).Trim());
                answer.Append(boundary + "\r\nContent-Type: application/http\r\nContent-ID: <response-" + ++count + ">\r\n\r\nHTTP/1.1 "
                    + reply.Status + " " + (HttpStatusCode)reply.Status + "\r\nContent-Type: " + reply.ContentType + "\r\n\r\n" + reply.Body + "\r\n");
            }
            answer.Append(boundary + "--\r\n");
            return new Reply { ContentType = "multipart/mixed; boundary=" + boundary.Substring(2), Body = answer.ToString() };
        }

        static Reply Api(Account account, string method, Uri url, string body)
        {
            // The path after its "calendar/v3/" or "tasks/v1/".
            var path = url.AbsolutePath.Split('/').Skip(3).Select(Uri.UnescapeDataString).ToArray();
            var query = HttpUtility.ParseQueryString(url.Query);
            var item = body.Length > 0 ? JsonConvert.DeserializeObject<JObject>(body, JsonSettings) : null;
            return url.AbsolutePath.StartsWith("/calendar/v3/") ? Calendar(account, method, path, query, item) : Tasks(account, method, path, query, item);
        }

        static Reply Calendar(Account account, string method, string[] path, NameValueCollection query, JObject item)
        {
            var route = method + " " + string.Join("/", path);
            if (route == "GET colors")
                return Ok(Colors);
            if (route == "GET users/me/calendarList")
                return Page(account.CalendarList, query, "calendar#calendarList");
            if (route == "POST calendars")
            {
                item["kind"] = "calendar#calendar";
                item["id"] = NewId() + "@group.calendar.google.com";
                item["timeZone"] = item["timeZone"] ?? "UTC";
                account.CalendarList.Add(new JObject { ["kind"] = "calendar#calendarListEntry", ["id"] = item["id"], ["summary"] = item["summary"], ["timeZone"] = item["timeZone"], ["accessRole"] = "owner" });
                account.Events[(string)item["id"]] = new List<JObject>();
                return Ok(item);
            }
            if (path.Length == 4 && path[0] == "users" && path[2] == "calendarList")
            {
                var entry = Find(account.CalendarList, path[3]);
                if (entry == null)
                    return Error(404, "Not Found");
                if (method == "DELETE")
                {
                    account.CalendarList.Remove(entry);
                    return new Reply { Status = 204 };
                }
                if (method == "PUT")
                    return Ok(Replace(account.CalendarList, entry, item, "kind", "id", "accessRole"));
                return Ok(entry);
            }

            List<JObject> events;
            if (path.Length < 3 || path[0] != "calendars" || path[2] != "events" || !account.Events.TryGetValue(path[1], out events))
                return Error(404, "Not Found");

            if (path.Length == 3 && method == "GET")
            {
                // With a sync token: every change since it, cancelled events included.
                long since = -1;
                if (query["syncToken"] != null)
                {
                    var token = query["syncToken"].Split(':');
                    if (token[0] != Run)
                        return Error(410, "Sync token is no longer valid, a full sync is required.");
                    since = long.Parse(token[1]);
                }
                // Only syncToken and showDeleted choose the events here, and pageToken pages them.
                // timeMin, timeMax, q and singleEvents are ignored, whereas Google filters by
                // them.
                var changed = events.Where(x => since >= 0 ? (long)x["_sequence"] > since : (string)x["status"] != "cancelled" || Flag(query, "showDeleted"));
                return Page(changed.OrderBy(x => (long)x["_sequence"]).ToList(), query, "calendar#events", Run + ":" + sequence);
            }
            if (method == "POST" && (path.Length == 3 || path[3] == "import"))
            {
                // An import keeps the iCalUID that it is given.
                if (path.Length == 4 && item["iCalUID"] == null)
                    return Error(400, "Missing iCalUID.");
                item["id"] = NewId();
                if (path.Length == 3)
                    item["iCalUID"] = (string)item["id"] + "@google.com";
                item["created"] = Now();
                events.Add(item);
                return Ok(Change(item, "calendar#event", "status", "confirmed"));
            }

            var event1 = path.Length == 4 ? Find(events, path[3]) : null;
            if (event1 == null)
                return Error(404, "Not Found");
            if (method == "DELETE")
            {
                if ((string)event1["status"] == "cancelled")
                    return Error(410, "Resource has been deleted");
                // A deleted event keeps only its id, the one field that Google guarantees of it.
                Change(Replace(events, event1, new JObject { ["status"] = "cancelled" }, "id"), "calendar#event");
                return new Reply { Status = 204 };
            }
            return Ok(Change(Replace(events, event1, item, "id", "iCalUID", "created"), "calendar#event", "status", "confirmed"));
        }

        static Reply Tasks(Account account, string method, string[] path, NameValueCollection query, JObject item)
        {
            var route = method + " " + string.Join("/", path);
            if (route == "GET users/@me/lists")
                return Page(account.TaskLists, query, "tasks#taskLists");
            if (route == "POST users/@me/lists")
            {
                item["id"] = NewId();
                account.TaskLists.Add(item);
                account.Tasks[(string)item["id"]] = new List<JObject>();
                return Ok(Change(item, "tasks#taskList"));
            }

            var list = path.Length > 3 && path[0] == "users" ? FindList(account, path[3])
                : path.Length > 2 && path[0] == "lists" && path[2] == "tasks" ? FindList(account, path[1]) : null;
            if (list == null)
                return Error(404, "Not Found");
            var tasks = account.Tasks[(string)list["id"]];

            if (path[0] == "users")
            {
                if (method == "DELETE")
                {
                    account.TaskLists.Remove(list);
                    account.Tasks.Remove((string)list["id"]);
                    return new Reply { Status = 204 };
                }
                return Ok(Change(Replace(account.TaskLists, list, item, "id"), "tasks#taskList"));
            }
            if (path.Length == 3 && method == "GET")
            {
                var updatedMin = query["updatedMin"] == null ? DateTime.MinValue : ToDate(query["updatedMin"]);
                return Page(tasks.Where(x => ((bool?)x["deleted"] != true || Flag(query, "showDeleted")) && ((bool?)x["hidden"] != true || Flag(query, "showHidden"))
                    && ToDate((string)x["updated"]) >= updatedMin).ToList(), query, "tasks#tasks");
            }
            if (path.Length == 3 && method == "POST")
            {
                item["id"] = NewId();
                tasks.Add(item);
                return Ok(Change(item, "tasks#task", "status", "needsAction"));
            }

            var task = path.Length == 4 ? Find(tasks, path[3]) : null;
            if (task == null)
                return Error(404, "Not Found");
            if (method == "DELETE")
            {
                Change(task, "tasks#task")["deleted"] = true;
                return new Reply { Status = 204 };
            }
            return Ok(Change(Replace(tasks, task, item, "id"), "tasks#task", "status", "needsAction"));
        }

        static Account NewAccount(string email)
        {
            // A new account starts with its primary calendar, whose id is the account, and a default
            // task list, which "@default" also names.
            var account = new Account();
            account.CalendarList.Add(new JObject { ["kind"] = "calendar#calendarListEntry", ["id"] = email, ["summary"] = email, ["timeZone"] = "UTC", ["primary"] = true, ["accessRole"] = "owner" });
            account.Events[email] = new List<JObject>();
            var list = Change(new JObject { ["id"] = NewId(), ["title"] = "My Tasks" }, "tasks#taskList");
            account.TaskLists.Add(list);
            account.Tasks[(string)list["id"]] = new List<JObject>();
            return account;
        }

        static JObject FindList(Account account, string id)
        {
            return id == "@default" ? account.TaskLists.FirstOrDefault() : Find(account.TaskLists, id);
        }

        static JObject Find(List<JObject> items, string id)
        {
            return items.FirstOrDefault(x => (string)x["id"] == id);
        }

        /// <summary>
        /// Puts the new body in the old one's place, keeping the fields that the server owns.
        /// </summary>
        static JObject Replace(List<JObject> items, JObject old, JObject item, params string[] kept)
        {
            foreach (var name in kept)
                item[name] = old[name];
            items[items.IndexOf(old)] = item;
            return item;
        }

        /// <summary>
        /// Marks an item changed now: its kind, its updated time, a default value and its place in the
        /// order of changes that sync tokens count.
        /// </summary>
        static JObject Change(JObject item, string kind, string field = null, string value = null)
        {
            item["kind"] = kind;
            item["updated"] = Now();
            if (field != null && item[field] == null)
                item[field] = value;
            item["_sequence"] = ++sequence;
            return item;
        }

        static Reply Page(List<JObject> items, NameValueCollection query, string kind, string syncToken = null)
        {
            // maxResults is ignored and every list comes in pages of PageSize, whereas Google
            // honours the maxResults that the request gives.
            int start = query["pageToken"] == null ? 0 : int.Parse(query["pageToken"]);
            var page = new JObject { ["kind"] = kind, ["items"] = new JArray(items.Skip(start).Take(PageSize).Select(Clean)) };
            if (start + PageSize < items.Count)
                page["nextPageToken"] = (start + PageSize).ToString();
            else if (syncToken != null)
                page["nextSyncToken"] = syncToken;
            return Ok(page);
        }

        static Reply Ok(JObject item)
        {
            return new Reply { Body = Clean(item).ToString(Formatting.None) };
        }

        static Reply Error(int code, string message)
        {
            return new Reply { Status = code, Body = new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = message } }.ToString(Formatting.None) };
        }

        /// <summary>
        /// A copy of the item without the server's own bookkeeping.
        /// </summary>
        static JObject Clean(JObject item)
        {
            var copy = (JObject)item.DeepClone();
            copy.Remove("_sequence");
            return copy;
        }

        static bool Flag(NameValueCollection query, string name)
        {
            return string.Equals(query[name], "true", StringComparison.OrdinalIgnoreCase);
        }

        static string NewId()
        {
            return Guid.NewGuid().ToString("N");
        }

        static string Now()
        {
            return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        }

        static DateTime ToDate(string text)
        {
            return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }

        static string ReadLine(Stream stream)
        {
            var line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '\n')
                line.Append((char)b);
            return line.ToString().TrimEnd('\r');
        }

        static void Write(Stream stream, string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
