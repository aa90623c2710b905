using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Xunit;

namespace FBoxOpcServer.Tests
{
    /// <summary>
    /// In the test host's AppDomain (no entry assembly) NewLife.Core asks System.Web whether it runs in
    /// a web application, and under Mono that swaps the configuration system for System.Web's, which
    /// has none of the program's appSettings. This asks first and puts the client system back. It also
    /// starts the cloud stand-in and readies the OPC runtime stand-in for the test process.
    /// </summary>
    public sealed class TestHost
    {
        /// <summary>The cloud stand-in, where the program's settings point.</summary>
        public static readonly CloudServer.Cloud Cloud = new CloudServer.Cloud(5080, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cloud.json"));

        static TestHost()
        {
            Cloud.Start();
            Environment.SetEnvironmentVariable("WTOPCSVR_PORT", OpcClient.Port.ToString());
            // The test host does not look beside the program's assembly for its native library, and Mono
            // keeps a failed look-up: load it before any test method that calls it is compiled.
            dlopen(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libWtOpcSvr.so"), 2 | 0x100);
        }

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string file, int mode);

        public TestHost()
        {
            var field = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic);
            var clientSystem = field?.GetValue(null);
            RuntimeHelpers.RunClassConstructor(typeof(NewLife.Log.XTrace).TypeHandle);
            var isWeb = NewLife.Runtime.IsWeb;
            field?.SetValue(null, clientSystem);
        }
    }

    // The program's caches, the OPC runtime and the forms are one per process: these tests run one at a time.
    [CollectionDefinition("Program", DisableParallelization = true)]
    public class ProgramCollection : ICollectionFixture<TestHost>
    {
    }
}
