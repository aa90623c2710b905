using System.Configuration;
using System.Reflection;
using System.Runtime.CompilerServices;
using Xunit;

namespace FBoxOpcServer.Tests
{
    /// <summary>
    /// In the test host's AppDomain (no entry assembly) NewLife.Core asks System.Web whether it runs in
    /// a web application, and under Mono that swaps the configuration system for System.Web's, which
    /// has none of the program's appSettings. This asks first and puts the client system back.
    /// </summary>
    public sealed class TestHost
    {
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
