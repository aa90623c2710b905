// Stand-in for the ASP.NET SignalR 2 server side of the cloud's hubs (its server package is not served):
// negotiate, connect, reconnect, start, ping, poll, send and abort, over the serverSentEvents and longPolling
// transports; webSockets is refused so clients fall back. A new connection gets ServerInitialize from each of
// its hubs when it starts. Every request must carry a bearer token the cloud issued.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
    internal sealed class SignalRHost
    {
        private const int KeepAliveSeconds = 2;
        private const int DisconnectSeconds = 10;
        private const int PollSeconds = 10;
        private readonly Func<HttpListenerRequest, bool> isAuthorized;
        private readonly ConcurrentDictionary<string, Connection> connections = new ConcurrentDictionary<string, Connection>();
        // Ports whose server is away: new connections are refused until the given time.
        private readonly ConcurrentDictionary<int, DateTime> awayUntil = new ConcurrentDictionary<int, DateTime>();

        private sealed class Connection
        {
            public string Token;
            public int Port;
            public string[] Hubs;
            public long MessageId;
            public DateTime LastSeen = DateTime.UtcNow;
            public readonly BlockingCollection<JObject> Messages = new BlockingCollection<JObject>();

            /// <summary>Queues a hub method call for the client.</summary>
            public void Invoke(string hub, string method, JArray args)
            {
                var message = new JObject { ["M"] = new JArray(new JObject { ["H"] = hub, ["M"] = method, ["A"] = args }) };
                lock (this) message["C"] = (++MessageId).ToString();
                Messages.Add(message);
            }
        }

        public SignalRHost(Func<HttpListenerRequest, bool> isAuthorized)
        {
            this.isAuthorized = isAuthorized;
        }

        /// <summary>Sends a hub message to every connection of that hub on the port; answers how many got it.</summary>
        public int Push(int port, string hub, string method, JArray args)
        {
            var targets = Live(port).Where(c => c.Hubs.Contains(hub, StringComparer.OrdinalIgnoreCase)).ToList();
            foreach (var connection in targets)
            {
                connection.Invoke(hub, method, args);
            }
            return targets.Count;
        }

        /// <summary>
        /// Ends and forgets every connection on the port: their clients fail to reconnect and start anew,
        /// refused for the given seconds as by a server that is away.
        /// </summary>
        public int Drop(int port, double awaySeconds)
        {
            awayUntil[port] = DateTime.UtcNow.AddSeconds(awaySeconds);
            var targets = Live(port).ToList();
            foreach (var connection in targets)
            {
                connections.TryRemove(connection.Token, out _);
                connection.Messages.CompleteAdding();
            }
            return targets.Count;
        }

        // A long-polling connection that stopped polling is gone.
        private IEnumerable<Connection> Live(int port)
        {
            foreach (var connection in connections.Values.Where(c => c.Port == port))
            {
                if (DateTime.UtcNow - connection.LastSeen > TimeSpan.FromSeconds(PollSeconds * 3)) connections.TryRemove(connection.Token, out _);
                else yield return connection;
            }
        }

        public void Serve(HttpListenerContext context, string action)
        {
            var request = context.Request;
            if (!isAuthorized(request))
            {
                Cloud.Reply(context, 401, new { message = "Unauthorized" });
                return;
            }
            var query = request.QueryString;
            var transport = query["transport"];
            if (action == "negotiate")
            {
                DateTime away;
                if (awayUntil.TryGetValue(request.Url.Port, out away) && DateTime.UtcNow < away)
                {
                    Cloud.Reply(context, 503, new { message = "Server is away" });
                    return;
                }
                var hubs = JArray.Parse(query["connectionData"] ?? "[]").Select(h => (string)(h["name"] ?? h["Name"])).ToArray();
                var connection = new Connection { Token = Guid.NewGuid().ToString("N"), Port = request.Url.Port, Hubs = hubs };
                connections[connection.Token] = connection;
                Cloud.Reply(context, 200, new
                {
                    Url = "/signalr", ConnectionToken = connection.Token, ConnectionId = connection.Token,
                    KeepAliveTimeout = KeepAliveSeconds * 3.0, DisconnectTimeout = (double)DisconnectSeconds, ConnectionTimeout = (double)PollSeconds,
                    TryWebSockets = false, ProtocolVersion = query["clientProtocol"] ?? "1.5", TransportConnectTimeout = 5.0, LongPollDelay = 0.0
                });
                return;
            }
            if (action == "ping")
            {
                Cloud.Reply(context, 200, new { Response = "pong" });
                return;
            }
            Connection found;
            if (!connections.TryGetValue(query["connectionToken"] ?? "", out found))
            {
                Cloud.Reply(context, 404, new { message = "Unknown connection" });
                return;
            }
            found.LastSeen = DateTime.UtcNow;
            if (transport == "webSockets")
            {
                Cloud.Reply(context, 400, new { message = "webSockets is not supported" });
            }
            else if (action == "start")
            {
                Cloud.Reply(context, 200, new { Response = "started" });
                foreach (var hub in found.Hubs) found.Invoke(hub, "ServerInitialize", new JArray());
            }
            else if (action == "abort")
            {
                connections.TryRemove(found.Token, out _);
                found.Messages.CompleteAdding();
                Cloud.Reply(context, 200, new { });
            }
            else if (action == "send")
            {
                Cloud.Reply(context, 200, new { });
            }
            else if ((action == "connect" || action == "reconnect") && transport == "serverSentEvents")
            {
                EventStream(context, found, action == "connect");
            }
            else if ((action == "connect" || action == "reconnect" || action == "poll") && transport == "longPolling")
            {
                Poll(context, found, action == "connect");
            }
            else
            {
                Cloud.Reply(context, 400, new { message = "Unsupported transport " + transport });
            }
        }

        private void EventStream(HttpListenerContext context, Connection connection, bool connecting)
        {
            var response = context.Response;
            response.ContentType = "text/event-stream";
            response.SendChunked = true;
            try
            {
                var stream = response.OutputStream;
                Write(stream, "data: initialized\n\n");
                // The init message tells the client the transport is connected.
                if (connecting) Write(stream, "data: {\"C\":\"0\",\"S\":1,\"M\":[]}\n\n");
                while (!connection.Messages.IsCompleted)
                {
                    connection.LastSeen = DateTime.UtcNow;
                    JObject message;
                    if (connection.Messages.TryTake(out message, TimeSpan.FromSeconds(KeepAliveSeconds)))
                        Write(stream, "data: " + message.ToString(Formatting.None) + "\n\n");
                    else if (!connection.Messages.IsCompleted)
                        Write(stream, "data: {}\n\n");
                }
            }
            catch (Exception)
            {
                connections.TryRemove(connection.Token, out _);
            }
            try { response.Close(); } catch (Exception) { }
        }

        private static void Write(Stream stream, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        private static void Poll(HttpListenerContext context, Connection connection, bool connecting)
        {
            var reply = new JObject { ["C"] = connection.MessageId.ToString(), ["M"] = new JArray() };
            if (connecting)
            {
                reply["S"] = 1;
            }
            else
            {
                JObject message;
                if (connection.Messages.TryTake(out message, TimeSpan.FromSeconds(PollSeconds)))
                {
                    do
                    {
                        reply["C"] = message["C"];
                        foreach (var item in (JArray)message["M"]) ((JArray)reply["M"]).Add(item);
                    } while (connection.Messages.TryTake(out message));
                }
            }
            connection.LastSeen = DateTime.UtcNow;
            Cloud.Reply(context, 200, reply);
        }
    }
}
