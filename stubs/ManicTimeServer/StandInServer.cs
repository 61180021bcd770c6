// Stand-in for the time-tracking server's V3 HTTP API, as the client's ServerHttpClientV3 uses it: the home links,
// the timelines (list, publish, get by the self link, delete) and their changes (get after a change id, add after the
// expected last change id). Timelines and changes are kept in memory. Sign-in is not rebuilt: requests are taken with
// whatever credentials they carry.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ManicTimeServer
{
    public class StandInServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, JObject> _timelines = new Dictionary<string, JObject>();
        private readonly Dictionary<string, List<JObject>> _changes = new Dictionary<string, List<JObject>>();

        public StandInServer(int port)
        {
            Url = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Url);
        }

        public string Url { get; }

        public void Start()
        {
            _listener.Start();
            Task.Run(ListenAsync);
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private async Task ListenAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                _ = Task.Run(() => Respond(context));
            }
        }

        private void Respond(HttpListenerContext context)
        {
            var (status, body) = (HttpStatusCode.InternalServerError, (JToken)null);
            try
            {
                JObject request = null;
                if (context.Request.HasEntityBody)
                {
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    {
                        request = JObject.Parse(reader.ReadToEnd());
                    }
                }
                lock (_timelines)
                {
                    (status, body) = Handle(context.Request.HttpMethod, context.Request.Url.AbsolutePath.Trim('/').Split('/'),
                        context.Request.QueryString, request);
                }
            }
            catch (Exception exception)
            {
                body = new JObject { ["error"] = exception.Message };
            }

            context.Response.StatusCode = (int)status;
            context.Response.ContentType = "application/vnd.manictime.v3+json";
            var bytes = Encoding.UTF8.GetBytes(body?.ToString() ?? string.Empty);
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private (HttpStatusCode, JToken) Handle(string method, string[] path, System.Collections.Specialized.NameValueCollection query, JObject request)
        {
            switch (method, path.Length, path[0])
            {
                case ("GET", 1, ""):
                    return (HttpStatusCode.OK, new JObject { ["links"] = new JArray(Link("manictime/timelines", "timelines")) });
                case ("GET", 1, "timelines"):
                    return (HttpStatusCode.OK, new JObject { ["timelines"] = new JArray(_timelines.Keys.Select(k => Resource(k))) });
                case ("POST", 1, "timelines"):
                    return Publish(request);
            }

            var timelineKey = path.Length > 1 && path[0] == "timelines" ? Uri.UnescapeDataString(path[1]) : null;
            if (timelineKey == null || !_timelines.ContainsKey(timelineKey))
            {
                return (HttpStatusCode.NotFound, new JObject { ["error"] = $"Timeline '{timelineKey}' not found." });
            }

            switch (method, path.Length)
            {
                case ("GET", 2):
                    return (HttpStatusCode.OK, Resource(timelineKey));
                case ("DELETE", 2):
                    _timelines.Remove(timelineKey);
                    _changes.Remove(timelineKey);
                    return (HttpStatusCode.NoContent, null);
                case ("GET", 3) when path[2] == "changes":
                    return GetChanges(timelineKey, query["afterChangeId"], int.Parse(query["maxChangeCount"] ?? int.MaxValue.ToString()));
                case ("POST", 3) when path[2] == "changes":
                    return AddChanges(timelineKey, request);
                default:
                    return (HttpStatusCode.NotFound, new JObject { ["error"] = $"No {method} /{string.Join("/", path)}." });
            }
        }

        private (HttpStatusCode, JToken) Publish(JObject timeline)
        {
            var timelineKey = (string)timeline["timelineKey"];
            if (!_timelines.ContainsKey(timelineKey) || (bool?)timeline["republish"] == true)
            {
                _timelines[timelineKey] = new JObject { ["timelineKey"] = timelineKey, ["name"] = timeline["name"], ["schema"] = timeline["schema"] };
                _changes[timelineKey] = new List<JObject>();
            }
            return (HttpStatusCode.OK, Resource(timelineKey));
        }

        private (HttpStatusCode, JToken) GetChanges(string timelineKey, string afterChangeId, int maxChangeCount)
        {
            var changes = _changes[timelineKey];
            var afterIndex = afterChangeId == null ? -1 : changes.FindIndex(c => (string)c["changeId"] == afterChangeId);
            if (afterChangeId != null && afterIndex < 0)
            {
                return (HttpStatusCode.Conflict, new JObject { ["error"] = $"Change '{afterChangeId}' not found." });
            }
            return (HttpStatusCode.OK, Resource(timelineKey, changes.Skip(afterIndex + 1).Take(maxChangeCount)));
        }

        private (HttpStatusCode, JToken) AddChanges(string timelineKey, JObject request)
        {
            var changes = _changes[timelineKey];
            var lastChangeId = (string)changes.LastOrDefault()?["changeId"];
            if ((string)request["expectedLastChangeId"] != lastChangeId)
            {
                return (HttpStatusCode.Conflict, new JObject { ["error"] = $"Last change is '{lastChangeId}', not '{request["expectedLastChangeId"]}'." });
            }
            changes.AddRange(((JArray)request["changes"] ?? new JArray()).Cast<JObject>());
            return (HttpStatusCode.OK, Resource(timelineKey));
        }

        private JObject Resource(string timelineKey, IEnumerable<JObject> changes = null)
        {
            var href = "timelines/" + Uri.EscapeDataString(timelineKey);
            var resource = new JObject(_timelines[timelineKey])
            {
                ["lastChangeId"] = _changes[timelineKey].LastOrDefault()?["changeId"],
                ["links"] = new JArray(Link("self", href), Link("manictime/getchanges", href + "/changes"), Link("manictime/addchanges", href + "/changes"))
            };
            if (changes != null)
            {
                resource["changes"] = new JArray(changes);
            }
            return resource;
        }

        private JObject Link(string rel, string href)
        {
            return new JObject { ["rel"] = rel, ["href"] = Url + href };
        }
    }
}
