// Example of the library: FBoxDataServer.Example.exe [main server] [user] [password] [seconds]
// Signs in with TokenManager, loads the box groups with MainBoxServerAccessor and BoxProcessHelper, asks each
// box server to start collecting, and prints the readings Services.BoxServerSignalrClient receives.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using FBoxDataServer;
using FBoxDataServer.Entity;
using FBoxDataServer.FBoxArgs;
using FBoxDataServer.Services;
using Newtonsoft.Json;

namespace FBoxDataServer.Example
{
    public static class Program
    {
        /// <summary>
        /// Arguments are positional; a missing one falls back to a local main server, fixed
        /// credentials or 15 seconds, and a non-numeric fourth argument makes int.Parse throw.
        /// </summary>
        public static void Main(string[] args)
        {
            var mainServerUrl = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
            var provider = new DefaultCredentialProvider("example", args.Length > 1 ? args[1] : "operator", args.Length > 2 ? args[2] : "secret");
            var seconds = args.Length > 3 ? int.Parse(args[3]) : 15;
            var tokens = new TokenManager(provider);
            // Signing in comes first because both kinds of accessor are handed tokens.AccessToken
            // when they are built.
            tokens.GetToken();
            Console.WriteLine("Signed in.");

            var helper = new BoxProcessHelper();
            var main = new MainBoxServerAccessor(tokens, mainServerUrl, new LogManager(), tokens.AccessToken);
            // Both .Result calls block, first on the request and then on reading the body, which
            // is parsed as a JSON list of box groups.
            var content = main.CallServer(helper.GetBoxGroup, new GetBoxGroupArgs()).Result.Content.ReadAsStringAsync().Result;
            var boxes = new List<FBox>();
            foreach (var group in JsonConvert.DeserializeObject<IList<BoxGroup>>(content))
            {
                foreach (var registration in group.BoxRegistrations)
                {
                    Console.WriteLine($"{group.Name} / {registration.Alias} ({registration.Box.BoxNo}): {registration.Box.ConnectionState}");
                    boxes.Add(registration.Box);
                }
            }

            // Boxes with no comm server are skipped, and the rest are grouped by SignalR URL, so
            // each server gets one accessor and one client; the accessor takes the first box's API
            // base URL.
            foreach (var server in boxes.Where(b => b.CommServer != null).GroupBy(b => b.CommServer.SignalrUrl))
            {
                var accessor = new BoxServerAccessor(tokens, server.First().CommServer.ApiBaseUrl, "example", new LogManager(), tokens.AccessToken);
                var client = new BoxServerSignalrClient(server.Key, tokens, "example");
                client.DMonUpdateValueEvent += readings =>
                {
                    foreach (var reading in readings.DMonList)
                        Console.WriteLine($"box {readings.BoxId} point {reading.DMonUid}: {reading.Value} ({reading.Status})");
                };
                // Each time the client reports its server initialised, collection is started once
                // per box in this group, one blocking call at a time.
                client.ServerInitialzeEvent += url =>
                {
                    foreach (var box in server)
                        accessor.CallServer(helper.StartDmonOnBox, new StartDmonOnBoxArgs { BoxId = box.Uid }).Wait();
                };
                // Both handlers are attached before the connection starts, so events raised while
                // connecting reach them.
                client.StartConnection();
            }
            // Readings arrive on the clients' callbacks during this sleep; Main then returns
            // without closing the connections.
            Thread.Sleep(seconds * 1000);
        }
    }
}
