/*
 * Drives the settings and login forms through their controls inside Ui.Run, which returns the
 * messages it collects while its body runs. Each rejected save or login click adds one message. A
 * reopened form must show what the last successful save stored. The last test checks
 * RegisterHelper's write, read and delete round trip.
 */
using System.Windows.Forms;
using FBoxOpcServer.Helper;
using Xunit;

namespace FBoxOpcServer.Tests
{
    /// <summary>
    /// xUnit runs the classes of one collection one at a time, so these tests do not overlap other
    /// Program tests that use the same config file and cache.
    /// </summary>
    [Collection("Program")]
    public class FormsTests
    {
        [Fact]
        public void FrmUrlSettings_checks_both_addresses_and_shows_the_saved_ones_again()
        {
            // These are captured inside Ui.Run and asserted after it returns.
            string selfUrl = null, exeFilePath = null;
            var messages = Ui.Run(() =>
            {
                using (var form = new FrmUrlSettings())
                {
                    form.Show();
                    var self = Ui.Field<TextBox>(form, "tb_selfUrl");
                    var exe = Ui.Field<TextBox>(form, "tb_exeFilePath");
                    var save = Ui.Field<Button>(form, "btn_save");
                    // The clicks in turn try an empty address, an empty Releases path, an address
                    // without a scheme, a local folder instead of a URL, and then two valid URLs.
                    // Each rejected click adds one message, and the last click adds the success
                    // message.
                    self.Text = ""; save.PerformClick();
                    self.Text = "http://box.example.com/"; exe.Text = ""; save.PerformClick();
                    self.Text = "box.example.com"; exe.Text = "http://rel.example.com/r/"; save.PerformClick();
                    self.Text = "http://box.example.com/"; exe.Text = "c:\\releases"; save.PerformClick();
                    self.Text = "http://box.example.com:8080/opc"; exe.Text = "http://rel.example.com/r/"; save.PerformClick();
                }
                // A fresh form reads back the values that the last save stored.
                using (var reopened = new FrmUrlSettings())
                {
                    reopened.Show();
                    selfUrl = Ui.Field<TextBox>(reopened, "tb_selfUrl").Text;
                    exeFilePath = Ui.Field<TextBox>(reopened, "tb_exeFilePath").Text;
                }
            });
            Assert.Equal(new[] { "项目地址不能为空！", "项目Releases程序文件路径不能为空！", "项目地址输入不正确！", "项目Releases程序文件路径输入不正确！", "保存成功！" }, messages);
            Assert.Equal("http://box.example.com:8080/opc", selfUrl);
            Assert.Equal("http://rel.example.com/r/", exeFilePath);
            Assert.Equal("http://rel.example.com/r/SettingSuffixA", NewLife.Configuration.Config.GetConfig<string>("SettingKeyA"));
        }

        [Fact]
        public void FrmConfig_checks_both_addresses_and_shows_the_saved_ones_again()
        {
            string uploadUrl = null, httpIp = null;
            var messages = Ui.Run(() =>
            {
                using (var form = new FrmConfig(new OpcUserCredentialEventArgs()))
                {
                    form.Show();
                    var url = Ui.Field<TextBox>(form, "tURL");
                    var ip = Ui.Field<TextBox>(form, "txtPort");
                    var save = Ui.Field<Button>(form, "btnSave");
                    // The clicks in turn try an empty address, an empty listen field, a host name
                    // where an IP is checked, a non-IP in the listen field, and then two valid
                    // IPs.
                    url.Text = ""; save.PerformClick();
                    url.Text = "127.0.0.1"; ip.Text = ""; save.PerformClick();
                    url.Text = "localhost"; ip.Text = "127.0.0.1"; save.PerformClick();
                    url.Text = "127.0.0.1"; ip.Text = "port"; save.PerformClick();
                    url.Text = "127.0.0.3"; ip.Text = "127.0.0.4"; save.PerformClick();
                }
                using (var reopened = new FrmConfig(new OpcUserCredentialEventArgs()))
                {
                    reopened.Show();
                    uploadUrl = Ui.Field<TextBox>(reopened, "tURL").Text;
                    httpIp = Ui.Field<TextBox>(reopened, "txtPort").Text;
                }
            });
            // Messages containing 计划任务 are dropped, so only the five validation and success
            // messages are compared.
            Assert.Equal(new[] { "分布式服务地址不能为空！", "监听端口号不能为空！", "分布式服务地址格式不正确！", "监听端口号格式不正确！", "保存成功！" }, messages.FindAll(m => !m.Contains("计划任务")));
            Assert.Equal("127.0.0.3", uploadUrl);
            Assert.Equal("127.0.0.4", httpIp);
            Assert.Equal("127.0.0.4/opc/Open", NewLife.Configuration.Config.GetConfig<string>("serverUrl"));
        }

        [Fact]
        public void FBoxLogin_asks_for_the_user_name_then_the_password()
        {
            var messages = Ui.Run(() =>
            {
                using (var form = new FBoxLogin(new OpcUserCredentialEventArgs(), "client"))
                {
                    // A no-op handler is set. Both clicks below leave a field empty, and each
                    // click yields one message.
                    form.LoginStatueEvent = (tokenManager, provider) => { };
                    form.Show();
                    var user = Ui.Field<ComboBox>(form, "userNameComboBox");
                    var password = Ui.Field<TextBox>(form, "passwordTextBox");
                    var login = Ui.Field<Button>(form, "loginButton");
                    user.Text = ""; password.Text = ""; login.PerformClick();
                    user.Text = "someone"; password.Text = ""; login.PerformClick();
                }
            });
            // One message per click, compared as the strings stand: the empty user name first,
            // then the empty password.
            Assert.Equal(new[] { "vwasWWCJSk2qYAQegyQ", "VlHMcgZYscZM0rPK9Qq" }, messages);
        }

        [Fact]
        public void RegisterHelper_writes_reads_and_deletes_and_a_missing_value_reads_empty()
        {
            var registry = new RegisterHelper();
            // The written value reads back. An absent name reads as an empty string rather than
            // null, and so does a value after its key is deleted. Deleting the same key a second
            // time answers false.
            Assert.True(registry.WriteRegistry("FBoxOpcServerTests", "Mode", "Startup"));
            Assert.Equal("Startup", registry.ReadRegistry("FBoxOpcServerTests", "Mode"));
            Assert.Equal("", registry.ReadRegistry("FBoxOpcServerTests", "Missing"));
            Assert.True(registry.DeleteRegistry("FBoxOpcServerTests"));
            Assert.Equal("", registry.ReadRegistry("FBoxOpcServerTests", "Mode"));
            Assert.False(registry.DeleteRegistry("FBoxOpcServerTests"));
        }
    }
}
