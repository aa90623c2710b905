/*
 * Checks that boot start uses a Task Scheduler task named FBoxOpcServer and the Installer registry
 * values. It tests this both from the config form and from the program's /stop argument.
 */
using System.Linq;
using System.Windows.Forms;
using FBoxOpcServer.Helper;
using Microsoft.Win32.TaskScheduler;
using Xunit;

namespace FBoxOpcServer.Tests
{
    [Collection("Program")]
    public class TaskSchedulerTests
    {
        private static bool TaskExists(string name)
        {
            // Searches every task under the root folder by name.
            using (var service = new TaskService()) return service.RootFolder.AllTasks.Any(t => t.Name == name);
        }

        [Fact]
        public void FrmConfig_boot_start_registers_the_logon_task_and_turning_it_off_deletes_it()
        {
            var registry = new RegisterHelper();
            // Setting NotStartup first makes the form open with the not-at-boot option checked.
            registry.WriteRegistry("Installer", "StartupMode", "NotStartup");
            var messages = Ui.Run(() =>
            {
                // The password in the credentials, pc, is what is later stored in protected form
                // as InstallMachineName.
                using (var form = new FrmConfig(new OpcUserCredentialEventArgs { UserName = "operator", Password = "pc" }))
                {
                    form.Show();
                    Assert.True(Ui.Field<RadioButton>(form, "rbNotBootStart").Checked);
                    // Checking the option is enough to register the task and write the registry;
                    // no button is pressed.
                    Ui.Field<RadioButton>(form, "rbBootStart").Checked = true;
                    Assert.True(TaskExists("FBoxOpcServer"));
                    Assert.Equal("Startup", registry.ReadRegistry("Installer", "StartupMode"));
                    Assert.Equal("pc", UserInfo.Unprotect(registry.ReadRegistry("Installer", "InstallMachineName")));

                    Ui.Field<RadioButton>(form, "rbNotBootStart").Checked = true;
                    Assert.False(TaskExists("FBoxOpcServer"));
                    Assert.Equal("NotStartup", registry.ReadRegistry("Installer", "StartupMode"));
                }
            });
            // No dialog may be shown along the way.
            Assert.Empty(messages);
        }

        [Fact]
        public void Stop_unregisters_from_the_OPC_runtime_and_deletes_the_task_even_when_there_is_none()
        {
            using (var service = new TaskService())
            {
                // An empty task is registered so the first /stop has a task to delete; the second
                // /stop finds none.
                service.RootFolder.RegisterTaskDefinition("FBoxOpcServer", service.NewTask());
            }
            var before = ProgramRun.LogCount("注销成功");

            // The terminal output must not mention TaskScheduler, in either run.
            Assert.DoesNotContain("TaskScheduler", ProgramRun.Run("/stop"));
            Assert.False(TaskExists("FBoxOpcServer"));
            Assert.DoesNotContain("TaskScheduler", ProgramRun.Run("/stop"));

            // Each of the two runs logs one line.
            Assert.Equal(before + 2, ProgramRun.LogCount("注销成功"));
        }
    }
}
