// Starts the cloud stand-in: CloudServer.exe <port> <data file>, until the process is ended.
using System;
using System.Threading;

namespace CloudServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            var dataFile = args.Length > 1 ? args[1] : "cloud.json";
            var cloud = new Cloud(port, dataFile);
            cloud.Start();
            Console.WriteLine("Cloud stand-in on http://127.0.0.1:" + port + "/ with " + dataFile);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
