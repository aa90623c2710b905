using System;
using System.IO;
using System.Runtime.InteropServices;
using FBoxDataServer;

namespace FBoxOpcServer.Tests
{
    /// <summary>
    /// The program's pipeline as TrayAppContext starts it after sign-in: one FBoxOpcController for
    /// the test process, publishing its tags through the OPC runtime stand-in on OpcClient.Port.
    /// </summary>
    internal static class Pipeline
    {
        private static FBoxOpcController controller;

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string file, int mode);

        public static FBoxOpcController Controller
        {
            get
            {
                lock (typeof(Pipeline))
                {
                    if (controller == null)
                    {
                        Environment.SetEnvironmentVariable("WTOPCSVR_PORT", OpcClient.Port.ToString());
                        // The test host does not look beside the program's assembly for its native library.
                        dlopen(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libWtOpcSvr.so"), 2 | 0x100);
                        var provider = new DefaultCredentialProvider("tests", "operator", "secret");
                        controller = new FBoxOpcController(new TokenManager(provider), provider, "tests");
                        controller.Start();
                    }
                    return controller;
                }
            }
        }
    }
}
