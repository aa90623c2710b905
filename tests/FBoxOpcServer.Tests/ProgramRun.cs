using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using FBoxDataServer;

namespace FBoxOpcServer.Tests
{
    /// <summary>
    /// Runs FBoxOpcServer3.exe under Mono as its user does, and reads the log it shares with the tests.
    /// </summary>
    internal static class ProgramRun
    {
        public static string Folder
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        public static Process Start(string argument)
        {
            var info = new ProcessStartInfo("mono", "FBoxOpcServer3.exe " + argument)
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            // The program's own OPC runtime takes its default port, not the test host's.
            info.EnvironmentVariables.Remove("WTOPCSVR_PORT");
            return Process.Start(info);
        }

        /// <summary>Runs the program to its end; answers what it wrote to the terminal.</summary>
        public static string Run(string argument)
        {
            using (var process = Start(argument))
            {
                var errors = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                if (!process.WaitForExit(60000)) process.Kill();
                return output + errors.Result;
            }
        }

        /// <summary>How many lines of today's log hold the text.</summary>
        public static int LogCount(string text)
        {
            var file = Path.Combine(PathManager.LogBaseDir, DateTime.Now.ToString("yyyy_MM_dd") + ".log");
            if (!File.Exists(file)) return 0;
            using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
            {
                return reader.ReadToEnd().Split('\n').Count(line => line.Contains(text));
            }
        }
    }
}
