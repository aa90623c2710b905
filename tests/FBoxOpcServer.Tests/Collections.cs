using Xunit;

namespace FBoxOpcServer.Tests
{
    // The program's caches, the OPC runtime and the forms are one per process: these tests run one at a time.
    [CollectionDefinition("Program", DisableParallelization = true)]
    public class ProgramCollection
    {
    }
}
