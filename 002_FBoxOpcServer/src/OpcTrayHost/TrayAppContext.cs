/*
 * Runs the OPC server as a system tray application. The constructor gets credentials either from
 * the registry (auto-start) or from a login dialog, then builds and starts an FBoxOpcController
 * and reports progress through balloon tips. The token manager, the credential provider and a
 * per-run client id are shared by the login, the controller and the handlers. The tray menu opens
 * box info, help, configuration and exit, and exit shuts down the OPC server before ending the
 * application. isStarted is fixed in the constructor and decides what a double-click on the icon
 * reports.
 */
namespace OpcTrayHost
{
    using AboutBox;
    using FBoxDataServer;
    using FBoxOpcServer;
    using FBoxOpcServer.Helper;
    using FBoxOpcServer.Opc;
    using FBoxOpcServer.Properties;
    using System;
    using System.Drawing;
    using System.Threading;
    using System.Windows.Forms;

    internal class TrayAppContext : ApplicationContext
    {
        private readonly bool autoStart;
        private ContextMenuStrip trayMenu;
        private ToolStripMenuItem exitMenuItem;
        private ToolStripMenuItem boxInfoMenuItem;
        private ToolStripMenuItem aboutMenuItem;
        private ToolStripMenuItem configMenuItem;
        private NotifyIcon trayIcon;
        private readonly FBoxOpcController opcController;
        /// <summary>
        /// One instance is shared by the login dialog created in the constructor and every
        /// configuration form opened from the menu.
        /// </summary>
        private readonly OpcUserCredentialEventArgs credentialArgs;
        private TokenManager tokenManager;
        private ICredentialProvider credentialProvider;
        private readonly string clientId;
        private readonly RegisterHelper registryHelper;
        private readonly LogManager logManager;
        /// <summary>
        /// Stays false if every auto-start attempt fails or the login dialog is cancelled, and
        /// OnTrayIconDoubleClick checks it.
        /// </summary>
        private readonly bool isStarted;
        private readonly string eventLabel = AppSettingsHelper.GetString("EventLab");

        public TrayAppContext(bool autoStart)
        {
            // A new GUID each time this is constructed, so each run gives the login, the
            // credential provider and the controller the same fresh client id.
            this.clientId = "datasrvlife-" + Guid.NewGuid();
            this.autoStart = autoStart;
            // Must run before any ShowNotification call, because that method uses trayIcon.
            // eventLabel is already set here, since field initializers run before the constructor
            // body.
            this.InitializeTrayIcon();
            this.registryHelper = new RegisterHelper();
            this.logManager = new LogManager();
            this.credentialArgs = new OpcUserCredentialEventArgs();
            this.trayIcon.Visible = true;
            if (autoStart)
            {
                int attempts = 0;
                string username = this.registryHelper.ReadRegistry("GeOkjD6ZT5yvT1QT1kI", "ncLZ8dSsVQSl1Gc6UUc");
                // The stored password goes through UserInfo.Unprotect before use, while the
                // username from the same key is used as read.
                string password = UserInfo.Unprotect(this.registryHelper.ReadRegistry("GeOkjD6ZT5yvT1QT1kI", "g68nAteyz9fuid0SaQ5"));
                this.credentialProvider = new DefaultCredentialProvider(this.clientId, username, password);
                this.tokenManager = new TokenManager(this.credentialProvider);
                // Allows up to 8 attempts, and each one first sleeps 5 seconds on the calling
                // thread, so a start that never succeeds blocks for at least 40 seconds. Success
                // breaks out of the loop. If all attempts fail, isStarted stays false and no
                // controller is created.
                while (attempts < 8)
                {
                    Thread.Sleep(5000);
                    try
                    {
                        // If GetToken throws, the controller is never built, and the catch below
                        // counts and logs that attempt.
                        this.tokenManager.GetToken(string.Empty);
                        this.isStarted = true;
                        this.opcController = new FBoxOpcController(this.tokenManager, this.credentialProvider, this.clientId);
                        this.opcController.OnMessageEvent += new EventHandler<CustomerMessage>(this.OnControllerMessage);
                        this.opcController.Start();
                        this.ShowNotification("客户端启动成功");
                        break;
                    }
                    catch (Exception exception)
                    {
                        attempts++;
                        // The log line says the token could not be obtained and includes the retry
                        // number and the full exception.
                        this.logManager.WriteLog(string.Format("{0},第{1}次重试,异常信息{2}", "无法获取正确的令牌", attempts, exception));
                        this.isStarted = false;
                    }
                }
            }
            else
            {
                FBoxLogin login = new FBoxLogin(this.credentialArgs, this.clientId);
                login.LoginStatueEvent += this.OnLoginStatus;
                // Any result other than OK makes the constructor return with isStarted false and
                // no controller, while the tray icon stays visible.
                if (login.ShowDialog() != DialogResult.OK)
                {
                    return;
                }
                this.isStarted = true;
                // Relies on tokenManager and credentialProvider, which OnLoginStatus stored when
                // the dialog raised LoginStatueEvent.
                this.opcController = new FBoxOpcController(this.tokenManager, this.credentialProvider, this.clientId);
                this.opcController.OnMessageEvent += new EventHandler<CustomerMessage>(this.OnControllerMessage);
                this.opcController.Start();
                this.ShowNotification("客户端启动成功");
            }
        }

        private void ShowNotification(string message)
        {
            // Visible is set again so the balloon can appear even if the icon was hidden. The tip
            // is requested with a 5000 ms timeout.
            this.trayIcon.Visible = true;
            this.trayIcon.BalloonTipText = message;
            this.trayIcon.BalloonTipTitle = this.eventLabel;
            this.trayIcon.ShowBalloonTip(5000);
        }

        private void OnTrayIconDoubleClick(object sender, EventArgs e)
        {
            // Reports the client connection count only after a successful start. An exception from
            // the query is logged, not shown.
            if (this.isStarted)
            {
                try
                {
                    this.ShowNotification("当前客服端连接数量为:" + WtOpCsvrManager.NumbrClientConnections());
                }
                catch (Exception exception)
                {
                    this.logManager.WriteLog("查询指定连接标记客服端连接数量异常");
                    this.logManager.WriteException(exception);
                }
            }
            else
            {
                this.ShowNotification("系统运行异常未启动。请查看日志");
            }
        }

        private void InitializeTrayIcon()
        {
            this.trayIcon = new NotifyIcon();
            this.trayIcon.BalloonTipIcon = ToolTipIcon.Info;
            this.trayIcon.Text = this.eventLabel;
            this.trayIcon.Icon = Resources.goIUf7XaXH();
            this.trayIcon.DoubleClick += new EventHandler(this.OnTrayIconDoubleClick);
            this.trayMenu = new ContextMenuStrip();
            this.exitMenuItem = new ToolStripMenuItem();
            this.exitMenuItem.ImageAlign = ContentAlignment.BottomLeft;
            this.boxInfoMenuItem = new ToolStripMenuItem();
            this.boxInfoMenuItem.ImageAlign = ContentAlignment.BottomLeft;
            this.configMenuItem = new ToolStripMenuItem();
            this.aboutMenuItem = new ToolStripMenuItem();
            this.aboutMenuItem.ImageAlign = ContentAlignment.BottomLeft;
            // Layout is suspended while items are added and sized, then resumed without forcing an
            // immediate layout pass.
            this.trayMenu.SuspendLayout();
            // The array order sets the menu order: box info, help, configuration, exit.
            this.trayMenu.Items.AddRange(new ToolStripItem[] { this.boxInfoMenuItem, this.aboutMenuItem, this.configMenuItem, this.exitMenuItem });
            this.trayMenu.Name = "trayMenu";
            this.trayMenu.Size = new Size(153, 70);
            this.boxInfoMenuItem.Name = "boxInfoMenuItem";
            this.boxInfoMenuItem.Size = new Size(152, 22);
            this.boxInfoMenuItem.Text = "盒子信息";
            this.exitMenuItem.Name = "exitMenuItem";
            this.exitMenuItem.Size = new Size(152, 22);
            this.exitMenuItem.Text = "关闭服务";
            this.configMenuItem.Name = "configMenuItem";
            this.configMenuItem.Size = new Size(152, 22);
            this.configMenuItem.Text = "配置任务";
            this.aboutMenuItem.Name = "aboutMenuItem";
            this.aboutMenuItem.Size = new Size(152, 22);
            this.aboutMenuItem.Text = "帮助信息";
            this.boxInfoMenuItem.Click += new EventHandler(this.OnBoxInfoClick);
            this.exitMenuItem.Click += new EventHandler(this.OnExitClick);
            this.aboutMenuItem.Click += new EventHandler(this.OnAboutClick);
            this.configMenuItem.Click += new EventHandler(this.OnConfigClick);
            this.trayMenu.ResumeLayout(false);
            this.trayIcon.ContextMenuStrip = this.trayMenu;
        }

        private void OnExitClick(object sender, EventArgs e)
        {
            // Button2 makes No the default, so pressing Enter leaves the service running.
            if (MessageBox.Show("确定要关闭服务吗？", "提示", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }
            // The server is uninitialized first, then a client disconnect is requested and the
            // result is logged as success or failure. The application exits whatever that result
            // was.
            bool uninitialized = WtOpCsvrManager.UninitWTOPCsvr();
            WtOpCsvrManager.RequestDisconnect();
            this.logManager.WriteLog(uninitialized ? "关闭OPCSERVER成功" : "关闭失败");
            Application.Exit();
        }

        private void OnConfigClick(object sender, EventArgs e)
        {
            // ShowDialog blocks until the configuration form closes, and the form receives the
            // shared credentialArgs.
            new FrmConfig(this.credentialArgs).ShowDialog();
        }

        private void OnAboutClick(object sender, EventArgs e)
        {
            new AboutForm().ShowDialog();
        }

        private void OnBoxInfoClick(object sender, EventArgs e)
        {
            // Show is modeless, unlike the other menu forms, so every click opens another box info
            // window.
            new FrmBoxInfo().Show();
        }

        private void OnControllerMessage(object sender, CustomerMessage message)
        {
            // Each controller message is shown to the user as a balloon tip.
            this.ShowNotification(message.Message);
        }

        /// <summary>
        /// Raised by the login dialog. It stores what the dialog hands over so the constructor can
        /// build the controller after the dialog returns OK.
        /// </summary>
        private void OnLoginStatus(TokenManager tokenManager, ICredentialProvider credentialProvider)
        {
            this.tokenManager = tokenManager;
            this.credentialProvider = credentialProvider;
        }
    }
}
