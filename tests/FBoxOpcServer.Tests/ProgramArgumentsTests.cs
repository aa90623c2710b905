/*
 * Runs the program as a separate process with one argument and checks the effect in the log, which
 * is shared for the day.
 */
using System.IO;
using Xunit;

namespace FBoxOpcServer.Tests
{
    [Collection("Program")]
    public class ProgramArgumentsTests
    {
        [Fact]
        public void Start_hands_the_registration_to_the_OPC_runtime_and_logs_it()
        {
            var file = Path.Combine(ProgramRun.Folder, "RegistryUpdate.Txt");
            // Deleting the file first means the file checked below comes from this run.
            File.Delete(file);
            // The log keeps lines from earlier runs on the same day, so counts are compared with
            // the count before this run.
            var before = ProgramRun.LogCount("生成注册文件成功");

            ProgramRun.Run("/start");

            Assert.Equal(before + 1, ProgramRun.LogCount("生成注册文件成功"));
            Assert.Contains("Name=FBoxOpcServer.DA", File.ReadAllText(file));
        }

        [Fact]
        public void Any_other_argument_logs_the_console_message()
        {
            var before = ProgramRun.LogCount("调试OPC服务开启日志");

            ProgramRun.Run("/console");

            Assert.Equal(before + 1, ProgramRun.LogCount("调试OPC服务开启日志"));
        }
    }
}
