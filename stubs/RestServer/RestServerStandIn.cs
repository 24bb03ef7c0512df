// Stand-in for an app's REST back end, which is not here: listens on 127.0.0.1, keeps its records
// in memory and serves only the routes that the library's calls need.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PersistenceFramework.Stubs.RestServer
{
    /// <summary>
    /// Routes: POST /{Resource}; PUT, PATCH and DELETE /{Resource}/{id}; GET /{Resource} (with the
    /// last-changed key and field filters), /{Resource}/{id} and /{Resource}/{Parent}/{parentId};
    /// GET /AppUpdates; POST /login; GET /files/{name}.
    /// </summary>
    public class RestServerStandIn : IDisposable
    {
        public const string ProcessedDateHeaderKey = "X-Processed-Date";
        public const string APIVersionHeaderKey = "X-Api-Version";
        public const string LogLevelHeaderKey = "X-Log-Level";
        public const string LastChangedDateKey = "changedSince";
        public const string APIVersion = "1.0";

        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, List<JObject>> _resources = new Dictionary<string, List<JObject>>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _users;
        private readonly string _filesFolder;
        private readonly int? _logLevel;

        /// <param name="port">Port on 127.0.0.1; 0 takes a free one.</param>
        /// <param name="users">"name:password" pairs; a user's id is its place in the list, from 1.</param>
        /// <param name="filesFolder">Folder that GET /files/{name} serves.</param>
        /// <param name="logLevel">Sent in the log-level header when given.</param>
        public RestServerStandIn(int port, IEnumerable<string> users, string filesFolder = null, int? logLevel = null)
        {
            Port = port == 0 ? FreePort() : port;
            _users = users.ToList();
            _filesFolder = filesFolder;
            _logLevel = logLevel;
        }

        public int Port { get; }

        public string BaseUrl => $"http://127.0.0.1:{Port}";

        public void Start()
        {
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            Task.Run(ListenAsync);
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task ListenAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                _ = Task.Run(() => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var processed = DateTime.UtcNow;
            var response = context.Response;
            Reply reply;
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                var path = context.Request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
                lock (_resources)
                {
                    reply = Route(context.Request.HttpMethod, path, context.Request.QueryString, body, context.Request.Headers["Authorization"]);
                }
            }
            catch (Exception ex)
            {
                reply = Reply.Error(HttpStatusCode.InternalServerError, ex.Message);
            }

            response.StatusCode = (int)reply.Status;
            if (reply.Reason != null)
            {
                response.StatusDescription = reply.Reason;
            }
            if ((int)reply.Status < 300)
            {
                response.Headers.Add(ProcessedDateHeaderKey, processed.ToString("o", CultureInfo.InvariantCulture));
                response.Headers.Add(APIVersionHeaderKey, APIVersion);
                if (_logLevel.HasValue)
                {
                    response.Headers.Add(LogLevelHeaderKey, _logLevel.Value.ToString(CultureInfo.InvariantCulture));
                }
            }
            response.ContentType = reply.ContentType;
            response.ContentLength64 = reply.Content.Length;
            response.OutputStream.Write(reply.Content, 0, reply.Content.Length);
            response.Close();
        }

        private Reply Route(string method, string[] path, NameValueCollection query, string body, string authorization)
        {
            var resource = path[0];
            switch (method)
            {
                case "POST" when resource == "login" && path.Length == 1:
                    return Login(authorization, body);
                case "POST" when path.Length == 1:
                    return Reply.Json(Create(resource, JObject.Parse(body)));
                case "PUT" when path.Length == 2:
                case "PATCH" when path.Length == 2:
                    return Change(resource, path[1], JObject.Parse(body), method == "PATCH");
                case "DELETE" when path.Length == 2:
                    return Delete(resource, path[1]);
                case "GET" when resource == "files" && path.Length == 2:
                    return File(path[1]);
                case "GET" when resource == "AppUpdates" && path.Length == 1:
                    return Reply.Json(Records(resource).LastOrDefault() ?? new JObject { ["AppUpdateRequiredType"] = 0, ["ReasonForUpgrade"] = "" });
                case "GET" when path.Length == 1:
                    return Reply.Json(new JArray(Filter(Records(resource), query)));
                case "GET" when path.Length == 2:
                    var record = Find(resource, path[1]);
                    return record == null ? NotFound(resource, path[1]) : Reply.Json(record);
                case "GET" when path.Length == 3:
                    return Reply.Json(new JArray(Records(resource).Where(r => Matches(r, path[1] + "Id", path[2]))));
                default:
                    return Reply.Error(HttpStatusCode.NotFound, $"No route for {method} /{string.Join("/", path)}");
            }
        }

        private List<JObject> Records(string resource)
        {
            if (!_resources.TryGetValue(resource, out var records))
            {
                records = _resources[resource] = new List<JObject>();
            }
            return records;
        }

        private JObject Find(string resource, string id)
        {
            return Records(resource).FirstOrDefault(r => (string)r["Id"] == id);
        }

        private static Reply NotFound(string resource, string id)
        {
            return Reply.Error(HttpStatusCode.NotFound, $"No {resource} with Id {id}");
        }

        /// <summary>
        /// Stores a new record: a new Id when it has none (null, empty or the empty GUID), the
        /// server's time as LastUpdatedTimestamp, and none of the client's own fields.
        /// </summary>
        private JObject Create(string resource, JObject record)
        {
            var id = (string)record["Id"];
            if (string.IsNullOrEmpty(id) || id == Guid.Empty.ToString())
            {
                record["Id"] = Guid.NewGuid().ToString();
            }
            Records(resource).Add(Stamp(record));
            return record;
        }

        private Reply Change(string resource, string id, JObject changes, bool merge)
        {
            var records = Records(resource);
            var stored = Find(resource, id);
            if (stored == null)
            {
                return NotFound(resource, id);
            }
            if (merge)
            {
                stored.Merge(changes);
            }
            else
            {
                records[records.IndexOf(stored)] = stored = changes;
            }
            stored["Id"] = id;
            return Reply.Json(Stamp(stored));
        }

        private Reply Delete(string resource, string id)
        {
            var stored = Find(resource, id);
            if (stored == null)
            {
                return NotFound(resource, id);
            }
            Records(resource).Remove(stored);
            return Reply.Json(stored);
        }

        /// <summary>
        /// LocalId and Pending are the client's own state, not the server's, so they are not kept.
        /// </summary>
        private static JObject Stamp(JObject record)
        {
            record.Remove("LocalId");
            record.Remove("Pending");
            record["LastUpdatedTimestamp"] = DateTime.UtcNow;
            return record;
        }

        /// <summary>
        /// The last-changed key keeps the records changed after it; every other pair must equal
        /// the record's field of that name, case aside.
        /// </summary>
        private static IEnumerable<JObject> Filter(IEnumerable<JObject> records, NameValueCollection query)
        {
            foreach (string key in query.AllKeys.Where(k => k != null))
            {
                var value = query[key];
                if (key == LastChangedDateKey)
                {
                    var since = DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                    records = records.Where(r => r.Value<DateTime?>("LastUpdatedTimestamp") > since);
                }
                else
                {
                    records = records.Where(r => Matches(r, key, value));
                }
            }
            return records.ToList();
        }

        private static bool Matches(JObject record, string field, string value)
        {
            var token = record.GetValue(field, StringComparison.OrdinalIgnoreCase);
            return token != null && token.Type != JTokenType.Null && token.ToString() == value;
        }

        /// <summary>
        /// Basic and BasicSession send Base64 of "user:password" in Authorization; oAuth sends a
        /// form body with username and password.
        /// </summary>
        private Reply Login(string authorization, string body)
        {
            string credentials = null;
            try
            {
                credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authorization ?? ""));
            }
            catch (FormatException)
            {
            }
            if (string.IsNullOrEmpty(credentials))
            {
                var form = System.Web.HttpUtility.ParseQueryString(body);
                credentials = $"{form["username"]}:{form["password"]}";
            }

            var userIndex = _users.IndexOf(credentials);
            if (userIndex < 0)
            {
                return Reply.Error(HttpStatusCode.Unauthorized, "Unknown user or wrong password");
            }
            return Reply.Json(new JObject { ["SessionId"] = Guid.NewGuid().ToString(), ["UserId"] = (userIndex + 1).ToString(CultureInfo.InvariantCulture) });
        }

        private Reply File(string name)
        {
            var path = _filesFolder == null ? null : Path.Combine(_filesFolder, Path.GetFileName(name));
            if (path == null || !System.IO.File.Exists(path))
            {
                return Reply.Error(HttpStatusCode.NotFound, $"No file {name}");
            }
            return new Reply { Content = System.IO.File.ReadAllBytes(path), ContentType = "application/octet-stream" };
        }

        private class Reply
        {
            public HttpStatusCode Status = HttpStatusCode.OK;
            public string Reason;
            public byte[] Content = new byte[0];
            public string ContentType = "application/json";

            public static Reply Json(JToken token)
            {
                return new Reply { Content = Encoding.UTF8.GetBytes(token.ToString(Formatting.None)) };
            }

            public static Reply Error(HttpStatusCode status, string reason)
            {
                return new Reply { Status = status, Reason = reason, Content = Encoding.UTF8.GetBytes(reason), ContentType = "text/plain" };
            }
        }
    }
}
