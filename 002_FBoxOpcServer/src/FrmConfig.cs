/*
 * Lets the user choose whether the server starts at logon and edit the upload and HTTP address
 * settings. The constructor builds the controls and then attaches the handlers. The Load handler
 * reads the StartupMode registry value and two config values into the controls. Checking the off
 * radio button deletes the scheduled task named by the TaskName setting, and checking the on
 * button registers it; each records the choice under the Installer registry key. The save button
 * checks both text boxes against one IPv4 pattern before writing four config values.
 */
using FBoxDataServer;
using FBoxOpcServer.Helper;
using Microsoft.Win32.TaskScheduler;
using System;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace FBoxOpcServer
{
    public partial class FrmConfig : Form
    {
        /// <summary>
        /// Supplies the user name and password that are written to the registry when start at logon
        /// is turned on.
        /// </summary>
        readonly OpcUserCredentialEventArgs _credentialArgs;
        readonly LogManager _logMgr = new LogManager();
        readonly RegisterHelper _regHelper = new RegisterHelper();
        /// <summary>
        /// Read once at construction, so registering and deleting both act on the task with this
        /// same name.
        /// </summary>
        readonly string _taskName = NewLife.Configuration.Config.GetConfig<string>("TaskName");
        string _regexIp;
        public FrmConfig(OpcUserCredentialEventArgs args)
        {
            _credentialArgs = args;
            this._regexIp = "(([1-9]?\\d|1\\d\\d|2[0-4]\\d|25[0-5])\\.)(([1-9]?\\d|1\\d\\d|2[0-4]\\d|25[0-5])\\.){2}([1-9]?\\d|1\\d\\d|2[0-4]\\d|25[0-5])";

            InitializeComponent();

            // Must follow InitializeComponent, because the handlers attach to controls created
            // there.
            InitEvent();

            Text =
                FBoxDataServer.AppSettingsHelper.GetString("AppName") +
                CommonUtil.CoreAppVersion;
        }

        void InitEvent()
        {
            this.Load += (sender, args) =>
            {
                var startupMode = this._regHelper.ReadRegistry("Installer", "StartupMode");
                // A missing or empty value leaves both buttons unchecked and records NotStartup.
                // Because the handlers are already attached, setting Checked to true in the other
                // branches raises CheckedChanged, so opening the form repeats the delete or
                // register step for the stored mode.
                if (startupMode == null || startupMode == "")
                {
                    this.rbNotBootStart.Checked = false;
                    this._regHelper.WriteRegistry("Installer", "StartupMode", "NotStartup");
                }
                else if (startupMode == "NotStartup")
                    this.rbNotBootStart.Checked = true;
                else
                    this.rbBootStart.Checked = true;

                var uploadUrl = NewLife.Configuration.Config.GetConfig<string>("UploadUrl");
                var httpIp = NewLife.Configuration.Config.GetConfig<string>("HttpConfig:HttpIP");
                this.tURL.Text = uploadUrl;
                // txtPort shows the HttpConfig:HttpIP value, which the save handler also checks as
                // an address.
                this.txtPort.Text = httpIp;
            };

            this.rbNotBootStart.CheckedChanged += (sender, args) =>
            {
                // Radio buttons in the same container uncheck each other, so both CheckedChanged
                // handlers fire on a switch; this guard lets only the newly checked button act.
                if (this.rbNotBootStart.Checked)
                {
                    try
                    {
                        using (TaskService ts = new TaskService())
                        {
                            if (ts.RootFolder.AllTasks.Where(a => a.Name == _taskName).Any())
                                ts.RootFolder.DeleteTask(_taskName, true);
                        }
                        // The registry is written only after the task step succeeds. On failure
                        // the exception is logged and a message box is shown, while the button
                        // stays checked.
                        this._regHelper.WriteRegistry("Installer", "StartupMode", "NotStartup");
                    }
                    catch (Exception ex)
                    {
                        this._logMgr.WriteLog(string.Format("{0}\r\n{1}", "FrmConfig", ex));
                        MessageBoxUtil.ShowMessageBoxInfo("取消FBox.OpcServer计划任务失败！");
                    }
                }
            };
            this.btnSave.Click += (sender, args) =>
            {
                var regexIp = new Regex(this._regexIp, RegexOptions.None);
                // The checks run in order and return at the first failure, so at most one error
                // box appears per click.
                if (this.tURL.Text == "")
                {
                    MessageBoxUtil.ShowMessageBoxError("分布式服务地址不能为空！");
                    return;
                }

                if (string.IsNullOrEmpty(this.txtPort.Text))
                {
                    MessageBoxUtil.ShowMessageBoxError("监听端口号不能为空！");
                    return;
                }

                if (!regexIp.IsMatch(this.tURL.Text.Trim()))
                {
                    MessageBoxUtil.ShowMessageBoxError("分布式服务地址格式不正确！");
                    return;
                }

                if (!regexIp.IsMatch(this.txtPort.Text.Trim()))
                {
                    MessageBoxUtil.ShowMessageBoxError("监听端口号格式不正确！");
                    return;
                }
                try
                {
                    NewLife.Configuration.Config.SetConfig("UploadUrl", this.tURL.Text.Trim());

                    NewLife.Configuration.Config.SetConfig("HttpConfig:HttpIP", this.txtPort.Text.Trim());

                    NewLife.Configuration.Config.SetConfig("serverUrl", this.txtPort.Text.Trim() + "/opc/Open");

                    NewLife.Configuration.Config.SetConfig("AssetsUrl", this.txtPort.Text.Trim() + "/Assets/index.html");
                    MessageBoxUtil.ShowMessageBoxInfo("保存成功！");

                }
                catch (Exception ex)
                {
                    // The exception goes to the XTrace log, and an error box is shown in place of
                    // the success message.
                    NewLife.Log.XTrace.WriteLine(ex.ToString());
                    MessageBoxUtil.ShowMessageBoxError("保存成功！配置需重启FBox才生效！");
                }

            };

            this.rbBootStart.CheckedChanged += (sender, args) =>
            {
                if (this.rbBootStart.Checked)
                {
                    try
                    {
                        // The path is built from the folder the executable is in.
                        string exepath = Application.StartupPath + "\\FBoxOpcServer3.exe";

                        //创建Task Scheduler实例
                        using (TaskService ts = new TaskService())
                        {
                            //新Task对象直接创建
                            TaskDefinition td = ts.NewTask();
                            //触发器、触发条件（参见TaskTriggerType枚举类型）
                            td.Triggers.Add(new LogonTrigger
                            {
                                Delay = new TimeSpan(0, 0, 0, 30),
                            });
                            //操作
                            td.Actions.Add(new ExecAction(exepath, null, null));

                            // On XP, Server 2003 and 2000 the run level and restart policy are
                            // left unset. On other systems a failed run is retried every 60
                            // seconds, up to 300 times.
                            if (!(JudgeOsSystem.IsWindowsXp || JudgeOsSystem.IsWindows2003 || JudgeOsSystem.IsWindows2000))
                            {
                                td.Principal.RunLevel = TaskRunLevel.Highest;//提升权限
                                //失败后重连
                                td.Settings.RestartInterval = TimeSpan.FromSeconds(60);
                                td.Settings.RestartCount = 300;
                            }
                            td.Settings.Priority = ProcessPriorityClass.High;
                            // The scheduler starts the task only when a network connection is
                            // available.
                            td.Settings.RunOnlyIfNetworkAvailable = true;

                            // Registers under the TaskName setting, the same name the off handler
                            // deletes.
                            ts.RootFolder.RegisterTaskDefinition(this._taskName, td);
                        }

                        {
                            //写入注册表
                            this._regHelper.WriteRegistry("Installer", "StartupMode", "Startup");
                            this._regHelper.WriteRegistry("Installer", "InstallPath", this._credentialArgs.UserName);
                            // The password passes through UserInfo.Protect before it is stored,
                            // while the user name is stored as given.
                            this._regHelper.WriteRegistry("Installer", "InstallMachineName", UserInfo.Protect(this._credentialArgs.Password));
                        }
                    }
                    catch (Exception ex)
                    {
                        this._logMgr.WriteLog(string.Format("{0}\r\n{1}", "FrmConfig", ex));
                        MessageBoxUtil.ShowMessageBoxInfo("配置FBox.OpcServer计划任务失败！");
                    }
                }
            };
        }
    }
}
