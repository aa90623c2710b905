using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using AboutBox;
using FBoxDataServer;
using FBoxOpcServer.Helper;
using FBoxOpcServer.Opc;
using Xunit;

namespace FBoxOpcServer.Tests
{
    [Collection("Program")]
    public class TrayAppTests
    {
        [Fact]
        public void Sign_in_refuses_a_wrong_password_then_starts_and_keeps_the_user()
        {
            // The first use signs in: the wrong password is refused with one message, and the
            // second attempt starts the controller.
            var context = Pipeline.Context;

            Assert.Equal(new[] { "用户名密码无效" }, Pipeline.SignInMessages);
            Assert.NotNull(Pipeline.Controller);
            Assert.Equal("客户端启动成功", Pipeline.SignInBalloon);
            var registry = new RegisterHelper();
            // Remembering the password saves the user as typed, but saves the password only in
            // protected form.
            Assert.Equal("operator", registry.ReadRegistry("GeOkjD6ZT5yvT1QT1kI", "ncLZ8dSsVQSl1Gc6UUc"));
            var savedPassword = registry.ReadRegistry("GeOkjD6ZT5yvT1QT1kI", "g68nAteyz9fuid0SaQ5");
            Assert.NotEqual("secret", savedPassword);
            Assert.Equal("secret", UserInfo.Unprotect(savedPassword));
        }

        [Fact]
        public void Saved_users_fill_the_dialog_a_forgotten_password_stays_out_and_clear_empties_it()
        {
            var started = Pipeline.Context;
            var registry = new RegisterHelper();
            var savedPassword = registry.ReadRegistry("GeOkjD6ZT5yvT1QT1kI", "g68nAteyz9fuid0SaQ5");
            // The user file never holds the password as plain text.
            Assert.DoesNotContain("secret", System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(PathManager.UserInfoFile)));
            string user = null, password = null, picked = null, afterForget = null, clearedUser = null, clearedPassword = null, forgottenPassword;
            var fileKept = true;
            long bytesAfterUsers = -1;
            Ui.Run(() =>
            {
                using (var form = new FBoxLogin(new OpcUserCredentialEventArgs(), "tests"))
                {
                    // The sign-in result is sent to a handler that does nothing.
                    form.LoginStatueEvent = (tokens, provider) => { };
                    form.Show();
                    var users = Ui.Field<ComboBox>(form, "userNameComboBox");
                    var passwordBox = Ui.Field<TextBox>(form, "passwordTextBox");
                    // The dialog opens already filled with the saved user and password.
                    user = users.Text;
                    password = passwordBox.Text;
                    passwordBox.Text = "";
                    // Passing through -1 makes the selection of index 0 a change, so the dialog
                    // fills in the password again from the saved user.
                    users.SelectedIndex = -1;
                    users.SelectedIndex = 0;
                    picked = passwordBox.Text;

                    // Signing in with remember turned off removes the saved password.
                    Ui.Field<CheckBox>(form, "rememberPasswordCheckBox").Checked = false;
                    Ui.Field<Button>(form, "loginButton").PerformClick();
                }
                using (var file = File.OpenRead(PathManager.UserInfoFile))
                {
                    new BinaryFormatter().Deserialize(file);
                    // The user file holds one serialized object with nothing after it.
                    bytesAfterUsers = file.Length - file.Position;
                }
                using (var form = new FBoxLogin(new OpcUserCredentialEventArgs(), "tests"))
                {
                    form.Show();
                    afterForget = Ui.Field<TextBox>(form, "passwordTextBox").Text;
                    // Label has no PerformClick, so its protected OnClick is called instead. Clear
                    // deletes the user file and empties both fields.
                    typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Ui.Field<Label>(form, "clearLabel"), new object[] { EventArgs.Empty });
                    fileKept = File.Exists(PathManager.UserInfoFile);
                    clearedUser = Ui.Field<ComboBox>(form, "userNameComboBox").Text;
                    clearedPassword = Ui.Field<TextBox>(form, "passwordTextBox").Text;
                }
            });
            forgottenPassword = registry.ReadRegistry("GeOkjD6ZT5yvT1QT1kI", "g68nAteyz9fuid0SaQ5");
            // The saved password is put back before asserting, so a failed assert still leaves the
            // sign-in in place for later tests and runs.
            registry.WriteRegistry("GeOkjD6ZT5yvT1QT1kI", "g68nAteyz9fuid0SaQ5", savedPassword);
            Assert.Equal(new[] { "operator", "secret", "secret" }, new[] { user, password, picked });
            Assert.Null(forgottenPassword);
            Assert.Equal(0, bytesAfterUsers);
            Assert.Equal("", afterForget);
            Assert.False(fileKept);
            Assert.Equal(new[] { "", "" }, new[] { clearedUser, clearedPassword });
        }

        [Fact]
        public void Box_states_and_a_dropped_connection_set_the_tags_quality_and_collection_starts_again()
        {
            var controller = Pipeline.Controller;
            using (var client = new OpcClient())
            {
                // Alarm is a point of box 101.
                Assert.NotNull(client.WaitFor("Plant@Line1@Temps@Alarm", "false", "192"));
                // Box state 3 puts box 101's tags at quality 8.
                CloudControl.Push(5081, "BoxServerSignalrHub", "UpdateBoxConnectionState", new object[] { new[] { new { id = 101, state = 3 } } });
                Assert.NotNull(client.WaitFor("Plant@Line1@Temps@Alarm", "false", "8"));

                // Counts the start requests the cloud has seen for box 101, so the next step can
                // detect one more.
                var starts = CloudControl.Log()["starts"].Count(s => (long)s == 101);
                // State 1 makes the program ask the cloud to start collection for the box again,
                // and the quality returns to 192.
                CloudControl.Push(5081, "BoxServerSignalrHub", "UpdateBoxConnectionState", new object[] { new[] { new { id = 101, state = 1 } } });
                Assert.True(CloudControl.WaitUntil(() => CloudControl.Log()["starts"].Count(s => (long)s == 101) > starts));
                Assert.NotNull(client.WaitFor("Plant@Line1@Temps@Alarm", "false", "192"));

                // Remembers Count's value so it can be checked once the connection comes back.
                var count = client.Tag("Plant@Line2@Counts@Count")[3];
                // The client gives up reconnecting after the server's 10 s disconnect timeout; its new connection
                // is refused while the server is away, and tried again 20 s later.
                Assert.True(CloudControl.Drop(5082, 15) >= 1);
                // While the connection is away, Count reads 0 with quality 8. It gets its value
                // back with 192 only after the retry described above, hence the longer waits.
                Assert.NotNull(client.WaitFor("Plant@Line2@Counts@Count", "0", "8", 20));
                Assert.NotNull(client.WaitFor("Plant@Line2@Counts@Count", count, "192", 40));
            }
        }

        // Mono writes registry changes to its files a few seconds later; another process reads the files.
        private static void FlushSavedSignIn()
        {
            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("GeOkjD6ZT5yvT1QT1kI")) key?.Flush();
        }

        [Fact]
        public void Debug_start_signs_in_with_the_saved_user_and_publishes_the_tags()
        {
            // Makes sure the sign-in has been saved before another process reads it.
            var started = Pipeline.Context;
            FlushSavedSignIn();
            using (var program = ProgramRun.Start("/debug"))
            {
                try
                {
                    string[] tags = null;
                    Assert.True(CloudControl.WaitUntil(() =>
                    {
                        try
                        {
                            // 7410 is the port the program's own runtime takes, since ProgramRun
                            // removes the test host's port setting.
                            using (var tcp = new TcpClient("127.0.0.1", 7410))
                            using (var io = new StreamReader(tcp.GetStream()))
                            {
                                var writer = new StreamWriter(tcp.GetStream()) { AutoFlush = true };
                                writer.Write("LIST\n");
                                var lines = new System.Collections.Generic.List<string>();
                                // The reply has one line per tag and ends with END.
                                for (var line = io.ReadLine(); line != null && line != "END"; line = io.ReadLine()) lines.Add(line);
                                tags = lines.ToArray();
                            }
                        }
                        catch (SocketException) { }
                        catch (IOException) { }
                        // Connection errors while the program is still starting only mean trying
                        // again. The match needs Rate with VARIANT type 5, value 3.25 and quality
                        // 192.
                        return tags != null && tags.Any(t => t.Contains("Yard@Pump@Flow@Rate\t5\t3.25\t192"));
                    }, 40));
                }
                finally
                {
                    // The program is killed in finally, so a failed wait leaves no program
                    // running.
                    program.Kill();
                }
            }
        }

        [Fact]
        public void Without_a_saved_user_debug_start_retries_and_logs_each_try()
        {
            var registry = new RegisterHelper();
            var started = Pipeline.Context;
            var user = registry.ReadRegistry("GeOkjD6ZT5yvT1QT1kI", "ncLZ8dSsVQSl1Gc6UUc");
            var password = registry.ReadRegistry("GeOkjD6ZT5yvT1QT1kI", "g68nAteyz9fuid0SaQ5");
            // Deleting the key leaves /debug with no saved user, so it cannot get a token and
            // keeps retrying.
            registry.DeleteRegistry("GeOkjD6ZT5yvT1QT1kI");
            var first = ProgramRun.LogCount("无法获取正确的令牌,第1次重试");
            var second = ProgramRun.LogCount("无法获取正确的令牌,第2次重试");
            try
            {
                using (var program = ProgramRun.Start("/debug"))
                {
                    // Waiting for the second retry shows the program keeps trying; the first retry
                    // is checked afterwards.
                    Assert.True(CloudControl.WaitUntil(() => ProgramRun.LogCount("无法获取正确的令牌,第2次重试") > second, 30));
                    program.Kill();
                }
                Assert.True(ProgramRun.LogCount("无法获取正确的令牌,第1次重试") > first);
            }
            finally
            {
                // Puts the saved user and password back and flushes them, for later tests and
                // runs.
                registry.WriteRegistry("GeOkjD6ZT5yvT1QT1kI", "ncLZ8dSsVQSl1Gc6UUc", user);
                registry.WriteRegistry("GeOkjD6ZT5yvT1QT1kI", "g68nAteyz9fuid0SaQ5", password);
                FlushSavedSignIn();
            }
        }

        [Fact]
        public void The_tray_icon_tells_the_client_count_or_that_nothing_started_and_the_menu_stops_the_service()
        {
            var started = Pipeline.Context;
            object cancelled = null;
            // Pressing exit on the sign-in dialog makes a second context that never starts.
            Ui.Run(() => cancelled = Activator.CreateInstance(Pipeline.TrayAppContextType, new object[] { false }),
                onForm: form => Ui.Field<Button>(form, "exitButton").PerformClick());

            using (var client = new OpcClient())
            {
                // Served once, so the runtime has taken this connection in before it is counted.
                client.List();
                // A double-click shows the client count in the balloon for the started context,
                // and a not-started message for the cancelled one.
                Ui.Run(() => Pipeline.Handle(started, "OnTrayIconDoubleClick"));
                Assert.Equal("当前客服端连接数量为:1", Pipeline.Balloon(started));
                Ui.Run(() => Pipeline.Handle(cancelled, "OnTrayIconDoubleClick"));
                Assert.Equal("系统运行异常未启动。请查看日志", Pipeline.Balloon(cancelled));

                // Ui.Run answers the confirmation with No and returns the dialog texts, so the
                // service keeps serving.
                Assert.Equal(new[] { "确定要关闭服务吗？" }, Ui.Run(() => Pipeline.Click(cancelled, "关闭服务"), DialogResult.No));
                Assert.NotEmpty(client.List());

                // Answering Yes stops the OPC runtime: the client's connection closes and new
                // connections are refused.
                Ui.Run(() => Pipeline.Click(cancelled, "关闭服务"), DialogResult.Yes);
                try
                {
                    Assert.Null(client.Send("LIST"));
                    Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", OpcClient.Port));
                }
                finally
                {
                    // The runtime is started again so later tests in the process can reach it.
                    WtOpCsvrManager.InitWTOPCsvr("FBoxOpcService", 200);
                }
            }
        }

        [Fact]
        public void The_menu_shows_the_boxes_per_group_and_the_about_dialog()
        {
            var started = Pipeline.Context;
            string[] rows = null;
            string about = null;
            var configShown = false;
            Ui.Run(() =>
            {
                Pipeline.Click(started, "盒子信息");
                using (var form = Application.OpenForms.OfType<FrmBoxInfo>().Single())
                {
                    var list = (ListView)form.Controls[0];
                    // Each row is the group header, the box name and the third column's connection
                    // text, sorted.
                    rows = list.Items.Cast<ListViewItem>().Select(i => i.Group.Header + "/" + i.Text + "/" + i.SubItems[2].Text).OrderBy(r => r).ToArray();
                    form.Close();
                }
                // Help and config open forms that the onForm handler below records and closes.
                Pipeline.Click(started, "帮助信息");
                Pipeline.Click(started, "配置任务");
            }, onForm: form =>
            {
                if (form is FrmConfig)
                {
                    configShown = true;
                    form.Close();
                    return;
                }
                if (!(form is AboutForm)) return;
                about = form.Controls[0].Text;
                form.Close();
            });
            Assert.Equal(new[] { "Plant/Line1/已连接", "Plant/Line2/已连接", "Yard/Pump/已断开" }, rows);
            // The first control of the about dialog starts with the program name and V.
            Assert.StartsWith("FBoxOpcServer V", about);
            Assert.True(configShown);
        }
    }
}
