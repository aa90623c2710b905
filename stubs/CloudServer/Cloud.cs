// Stand-in for the cloud service the library and the program talk to: the OAuth2 token endpoint, the main
// server, the box servers and their SignalR 2 hubs, answering from a data file on 127.0.0.1. It listens on
// the given port and on every port named in the data file's box server addresses. Control routes let a person
// or a test push hub messages (POST /control/push {hub, method, args}), end the SignalR connections
// (POST /control/drop, refusing new ones for the {"seconds"} of its body) and list the writes and
// collection starts received (GET /control/log).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
    public class CloudData
    {
        public List<User> Users { get; set; }
        public List<Group> Groups { get; set; }
    }

    public class User
    {
        public string UserName { get; set; }
        public string Password { get; set; }
    }

    public class Group
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public List<Box> Boxes { get; set; }
    }

    public class Box
    {
        public long RegId { get; set; }
        public long Id { get; set; }
        public string BoxNo { get; set; }
        public string Alias { get; set; }
        public int ConnectionState { get; set; }
        public string ApiBaseUrl { get; set; }
        public string SignalrUrl { get; set; }
        public List<PointGroup> PointGroups { get; set; }
    }

    public class PointGroup
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public List<Point> Points { get; set; }
    }

    public class Point
    {
        public long Uid { get; set; }
        public string Name { get; set; }
        public int DataType { get; set; }
        public int Privilege { get; set; }
        public string Value { get; set; }
    }

    public sealed class Cloud : IDisposable
    {
        private const string ClientId = "your_client_id";
        private const string ClientSecret = "your_client_secret";
        private readonly CloudData data;
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, string> accessTokens = new Dictionary<string, string>();
        private readonly Dictionary<string, string> refreshTokens = new Dictionary<string, string>();
        private readonly List<object> writes = new List<object>();
        private readonly List<long> starts = new List<long>();
        private readonly SignalRHost signalR;

        public Cloud(int port, string dataFile)
        {
            data = JsonConvert.DeserializeObject<CloudData>(File.ReadAllText(dataFile));
            signalR = new SignalRHost(IsKnownToken);
            var ports = Boxes.SelectMany(b => new[] { b.ApiBaseUrl, b.SignalrUrl }).Select(u => new Uri(u).Port).Append(port);
            foreach (var p in ports.Distinct()) listener.Prefixes.Add("http://127.0.0.1:" + p + "/");
        }

        private IEnumerable<Box> Boxes
        {
            get { return data.Groups.SelectMany(g => g.Boxes); }
        }

        private IEnumerable<PointGroup> PointGroups
        {
            get { return Boxes.SelectMany(b => b.PointGroups); }
        }

        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    var ignored = Task.Run(() => Serve(context));
                }
            });
        }

        public void Dispose()
        {
            listener.Close();
        }

        private bool IsKnownToken(HttpListenerRequest request)
        {
            var header = request.Headers["Authorization"] ?? "";
            lock (accessTokens) return header.StartsWith("Bearer ") && accessTokens.ContainsKey(header.Substring(7));
        }

        private void Serve(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath.TrimEnd('/');
            try
            {
                if (path.StartsWith("/signalr/", StringComparison.OrdinalIgnoreCase))
                    signalR.Serve(context, path.Substring(9).ToLowerInvariant());
                else if (path.StartsWith("/control/", StringComparison.OrdinalIgnoreCase))
                    Control(context, path.Substring(9).ToLowerInvariant());
                else if (path.Equals("/v1/connect/token", StringComparison.OrdinalIgnoreCase))
                    Token(context);
                else if (!IsKnownToken(request))
                    Reply(context, 401, new { message = "Authorization has been denied for this request." });
                else
                    Api(context, request.HttpMethod, path.ToLowerInvariant().Split('/'));
            }
            catch (Exception ex)
            {
                try { Reply(context, 500, new { message = ex.Message }); } catch (Exception) { }
            }
        }

        private void Token(HttpListenerContext context)
        {
            var form = ReadForm(context.Request);
            var basic = context.Request.Headers["Authorization"];
            if (basic != null && basic.StartsWith("Basic "))
            {
                var pair = Encoding.UTF8.GetString(Convert.FromBase64String(basic.Substring(6))).Split(new[] { ':' }, 2);
                form["client_id"] = Uri.UnescapeDataString(pair[0]);
                form["client_secret"] = pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : "";
            }
            if (Get(form, "client_id") != ClientId || Get(form, "client_secret") != ClientSecret)
            {
                Reply(context, 401, new { error = "invalid_client" });
                return;
            }
            string user = null;
            var grant = Get(form, "grant_type");
            if (grant == "password")
            {
                user = data.Users.Where(u => u.UserName == Get(form, "username") && u.Password == Get(form, "password")).Select(u => u.UserName).FirstOrDefault();
            }
            else if (grant == "refresh_token")
            {
                lock (accessTokens)
                {
                    if (refreshTokens.TryGetValue(Get(form, "refresh_token") ?? "", out user)) refreshTokens.Remove(Get(form, "refresh_token"));
                }
            }
            else
            {
                Reply(context, 400, new { error = "unsupported_grant_type" });
                return;
            }
            if (user == null)
            {
                Reply(context, 400, new { error = "invalid_grant" });
                return;
            }
            string access = "at-" + Guid.NewGuid().ToString("N"), refresh = "rt-" + Guid.NewGuid().ToString("N");
            lock (accessTokens)
            {
                accessTokens[access] = user;
                refreshTokens[refresh] = user;
            }
            Reply(context, 200, new { access_token = access, refresh_token = refresh, token_type = "Bearer", expires_in = 3600 });
        }

        private void Api(HttpListenerContext context, string method, string[] route)
        {
            // route[0] is empty: the path starts with '/'.
            string Route(int i) => route.Length > i ? route[i] : null;
            long.TryParse(route.Last(), out var id);
            if (method == "GET" && Route(1) == "api" && Route(2) == "boxs" && Route(3) == "group")
            {
                var groups = data.Groups.Where(g => route.Length == 4 || g.Id == id).Select(GroupDto).ToList();
                if (route.Length == 4) Reply(context, 200, groups);
                else Reply(context, groups.Count == 0 ? 404 : 200, groups.FirstOrDefault());
            }
            else if (method == "GET" && Route(2) == "boxs" && Route(3) == "reg")
            {
                var box = Boxes.FirstOrDefault(b => b.RegId == id);
                Reply(context, box == null ? 404 : 200, box == null ? null : RegistrationDto(box));
            }
            else if (method == "GET" && Route(2) == "dmon" && Route(3) == "box")
            {
                var box = Boxes.FirstOrDefault(b => b.Id == id);
                Reply(context, box == null ? 404 : 200, box?.PointGroups.Select(g => PointGroupDto(box, g)).ToList());
            }
            else if (method == "GET" && Route(2) == "dmon" && Route(3) == "group")
            {
                var box = Boxes.FirstOrDefault(b => b.PointGroups.Any(g => g.Id == id));
                Reply(context, box == null ? 404 : 200, box == null ? null : PointGroupDto(box, box.PointGroups.First(g => g.Id == id)));
            }
            else if (method == "GET" && Route(2) == "dmon" && route.Length == 4)
            {
                var point = PointGroups.SelectMany(g => g.Points).FirstOrDefault(p => p.Uid == id);
                Reply(context, point == null ? 404 : 200, point == null ? null : PointDto(point));
            }
            else if (method == "POST" && Route(2) == "shell" && Route(3) == "dmon" && Route(4) == "write")
            {
                Write(context);
            }
            else if (method == "POST" && Route(2) == "shell" && Route(3) == "dmon")
            {
                StartCollecting(context, id);
            }
            else if (method == "POST" && Route(2) == "shell" && Route(3) == "opc" && Route(4) == "start")
            {
                Reply(context, 200, new object[0]);
            }
            else
            {
                Reply(context, 404, new { message = "No route " + context.Request.Url.AbsolutePath });
            }
        }

        /// <summary>Starts collecting on a box: its points' current values are pushed to its hub's clients.</summary>
        private void StartCollecting(HttpListenerContext context, long boxId)
        {
            var box = Boxes.FirstOrDefault(b => b.Id == boxId);
            if (box == null)
            {
                Reply(context, 404, new { message = "No box " + boxId });
                return;
            }
            lock (starts) starts.Add(boxId);
            Reply(context, 200, new object[0]);
            var readings = box.PointGroups.SelectMany(g => g.Points).Select(p => new { DMonUid = p.Uid, Value = p.Value, Status = 0 });
            signalR.Push(new Uri(box.SignalrUrl).Port, "BoxServerSignalrHub", "GetMonitorState", JArray.FromObject(new object[] { 1, readings, box.Id }));
        }

        private void Write(HttpListenerContext context)
        {
            var body = JObject.Parse(ReadBody(context.Request));
            var point = PointGroups.SelectMany(g => g.Points).FirstOrDefault(p => p.Uid == (long)body["id"]);
            if (point == null)
            {
                Reply(context, 404, new { message = "No point " + body["id"] });
                return;
            }
            point.Value = (string)body["value"];
            lock (writes) writes.Add(body);
            Reply(context, 200, new object[0]);
        }

        private void Control(HttpListenerContext context, string action)
        {
            var port = context.Request.Url.Port;
            if (action == "push")
            {
                var message = JObject.Parse(ReadBody(context.Request));
                var sent = signalR.Push(port, (string)message["hub"], (string)message["method"], (JArray)message["args"] ?? new JArray());
                Reply(context, 200, new { sent });
            }
            else if (action == "drop")
            {
                var body = ReadBody(context.Request);
                var seconds = body.Trim().Length == 0 ? 0 : (double?)JObject.Parse(body)["seconds"] ?? 0;
                Reply(context, 200, new { dropped = signalR.Drop(port, seconds) });
            }
            else if (action == "log")
            {
                lock (writes) lock (starts) Reply(context, 200, new { writes, starts });
            }
            else
            {
                Reply(context, 404, new { message = "No control " + action });
            }
        }

        private static object GroupDto(Group group)
        {
            return new { id = group.Id, name = group.Name, boxRegs = group.Boxes.Select(RegistrationDto) };
        }

        private static object RegistrationDto(Box box)
        {
            return new
            {
                id = box.RegId, alias = box.Alias,
                box = new { id = box.Id, boxNo = box.BoxNo, connectionState = box.ConnectionState, cs = new { apiBaseUrl = box.ApiBaseUrl, signalrUrl = box.SignalrUrl } }
            };
        }

        private static object PointGroupDto(Box box, PointGroup group)
        {
            return new { id = group.Id, name = group.Name, boxId = box.Id, dMonEntries = group.Points.Select(PointDto) };
        }

        private static object PointDto(Point point)
        {
            return new { uid = point.Uid, name = point.Name, privilege = point.Privilege, dataType = point.DataType };
        }

        private static string Get(Dictionary<string, string> form, string key)
        {
            return form.TryGetValue(key, out var value) ? value : null;
        }

        internal static string ReadBody(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) return reader.ReadToEnd();
        }

        internal static Dictionary<string, string> ReadForm(HttpListenerRequest request)
        {
            return ReadBody(request).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(pair => pair.Split(new[] { '=' }, 2))
                .ToDictionary(p => Uri.UnescapeDataString(p[0].Replace('+', ' ')), p => p.Length > 1 ? Uri.UnescapeDataString(p[1].Replace('+', ' ')) : "");
        }

        internal static void Reply(HttpListenerContext context, int status, object body)
        {
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
