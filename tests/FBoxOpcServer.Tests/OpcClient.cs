using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace FBoxOpcServer.Tests
{
    /// <summary>
    /// An OPC client of the OPC runtime stand-in: one connection to its command port.
    /// </summary>
    internal sealed class OpcClient : IDisposable
    {
        public const int Port = 7411;
        private readonly TcpClient tcp;
        private readonly StreamReader reader;
        private readonly StreamWriter writer;

        public OpcClient()
        {
            tcp = new TcpClient("127.0.0.1", Port);
            var stream = tcp.GetStream();
            reader = new StreamReader(stream, new UTF8Encoding(false));
            writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        }

        public string Send(string line)
        {
            writer.WriteLine(line);
            return reader.ReadLine();
        }

        /// <summary>Every tag: handle, name, VARIANT type, value, quality, writable.</summary>
        public List<string[]> List()
        {
            var tags = new List<string[]>();
            for (var line = Send("LIST"); line != "END"; line = reader.ReadLine())
            {
                tags.Add(line.Split('\t'));
            }
            return tags;
        }

        public string[] Tag(string name)
        {
            return List().FirstOrDefault(t => t[1] == name);
        }

        /// <summary>
        /// Asks until the tag shows the expected value and quality, as the program updates tags on its own thread;
        /// answers that tag, or null when it did not get there in time.
        /// </summary>
        public string[] WaitFor(string name, string value, string quality, int seconds = 10)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            string[] tag;
            while ((tag = Tag(name)) == null || tag[3] != value || tag[4] != quality)
            {
                if (DateTime.Now > end) return null;
                Thread.Sleep(50);
            }
            return tag;
        }

        public void Dispose()
        {
            tcp.Close();
        }
    }
}
