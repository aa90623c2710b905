using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FBoxOpcServer.Tests
{
    /// <summary>
    /// Drives the cloud stand-in through its control routes, as a person does.
    /// </summary>
    internal static class CloudControl
    {
        private static readonly HttpClient Http = new HttpClient();

        /// <summary>Sends a hub message to the clients of a box server; answers how many got it.</summary>
        public static int Push(int port, string hub, string method, params object[] args)
        {
            var body = JsonConvert.SerializeObject(new { hub, method, args });
            var reply = Http.PostAsync("http://127.0.0.1:" + port + "/control/push", new StringContent(body, Encoding.UTF8, "application/json")).Result;
            return (int)JObject.Parse(reply.Content.ReadAsStringAsync().Result)["sent"];
        }

        /// <summary>Waits until the box server has a client of the hub, then sends the message.</summary>
        public static void PushWhenConnected(int port, string hub, string method, params object[] args)
        {
            var end = DateTime.Now.AddSeconds(20);
            while (Push(port, hub, method, args) == 0 && DateTime.Now < end) Thread.Sleep(100);
        }

        /// <summary>Ends the box server's SignalR connections and refuses new ones for the given seconds.</summary>
        public static int Drop(int port, int awaySeconds = 0)
        {
            var reply = Http.PostAsync("http://127.0.0.1:" + port + "/control/drop", new StringContent("{\"seconds\":" + awaySeconds + "}")).Result;
            return (int)JObject.Parse(reply.Content.ReadAsStringAsync().Result)["dropped"];
        }

        /// <summary>The writes ("writes") and collection starts ("starts") the box servers received.</summary>
        public static JObject Log()
        {
            return JObject.Parse(Http.GetStringAsync("http://127.0.0.1:5080/control/log").Result);
        }

        public static bool WaitUntil(Func<bool> condition, int seconds = 20)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) return false;
                Thread.Sleep(100);
            }
            return true;
        }
    }
}
