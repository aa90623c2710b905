/*
 * Registers, unregisters or starts the OPC server, depending on the first command-line argument.
 * With no argument or "/debug", it takes a machine-wide named mutex without waiting, so only one
 * instance runs, and then runs TrayAppContext with a flag that says whether debug mode is on.
 * "/start" and "/stop" call WtOpCsvrManager to add or remove the server registration. "/stop" also
 * deletes the registration file and a Task Scheduler task whose name comes from configuration.
 * Exceptions that escape the UI thread, the app domain or unobserved tasks go to handlers that
 * write them through the shared LogManager.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO;
using FBoxOpcServer.Opc;
using System.Threading;
using NewLife.Security;
using FBoxDataServer;
using System.Linq;
using System.Text;
using FBoxOpcServer.Helper;
using Microsoft.Win32.TaskScheduler;
using NewLife.Configuration;
using System.Windows.Forms.VisualStyles;
using OpcTrayHost;

namespace FBoxOpcServer
{
    /// <summary>
    /// 程序入口
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Both WtOpCsvrManager calls get this as the executable name, so registration and
        /// unregistration use the same name.
        /// </summary>
        private const string ExeName = "FBoxOpcServer";

        /// <summary>
        /// Main and every exception handler share this instance; it is created at type
        /// initialization, before any handler is attached.
        /// </summary>
        private static LogManager logManager = new LogManager();

        /// <summary>
        /// Passing -1 attaches to the parent process's console; the call returns false when there
        /// is none.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        private static extern bool AttachConsole(int dwProcessId);

        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // This must run before any control is created; with CatchException, UI-thread
            // exceptions go to Application_ThreadException instead of ending the process.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += Application_ThreadException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
            System.AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            RegisterHelper rh = new RegisterHelper();

            #region 有参数传入

            // Only args[0] is inspected, and it is compared case-insensitively through ToLower;
            // any further arguments are ignored.
            if (args.Any())
            {
                if (args[0].ToLower() == "/start")
                {
                    RegisterServer();
                    return;
                }
                else if (args[0].ToLower() == "/stop")
                {
                    // Unregistration runs first, and UnRegisterServer logs its own failures, so
                    // the file and task cleanup below still runs.
                    UnRegisterServer();

                    // 清理注册信息文件
                    try
                    {
                        rh.DeleteRegistry("RegistryUpdate.Txt");
                    }
                    catch (Exception ex)
                    {
                        logManager.WriteLog("winform和windowsservice程序共存时注销windowsservice程序的Task Scheduler定时任务异常。" + ex.Message);
                    }

                    //获取OPCServerDataService计划任务名称
                    string taskName = Config.GetConfig<string>("FBox:OPCServerDataServeTaskName");

                    // DeleteTask with false ignores a missing task, so /stop still completes when
                    // the task was never created.
                    using (TaskService taskService = new TaskService())
                    {
                        //通过任务名称来移除任务
                        taskService.RootFolder.DeleteTask(taskName, false);
                    }

                    return;
                }
                else if (args[0].ToLower() == "/debug")
                {
                    logManager.WriteLog("以调试模式启动OPC服务。");

                    // The Global\\ prefix makes the mutex visible across sessions; both startup
                    // paths use the identical name, so a debug instance and a normal instance
                    // exclude each other.
                    Mutex mutex = new Mutex(false, "Global\\" + "opcda_{d69bf9ad-a5c6-11dc-9d1a-444553540000}_server");

                    try
                    {
                        // A zero timeout turns this into a test-and-take that returns false at
                        // once if another process holds the mutex. The mutex stays held while
                        // Application.Run blocks, that is, for the life of the tray app.
                        if (mutex.WaitOne(0, false))
                        {
                            Application.EnableVisualStyles();
                            Application.SetCompatibleTextRenderingDefault(false);
                            Application.Run(new TrayAppContext(true));
                        }
                        else
                        {
                            MessageBoxUtil.ShowMessageBoxInfo("启动OPC服务失败，Mutex 已存在!");
                        }
                    }
                    finally
                    {
                        // Close runs even if Run throws, which releases the handle.
                        mutex.Close();
                    }

                    return;
                }
                else
                {
                    // Unrecognized arguments only attach to the parent console, redirect Console
                    // output and errors to it with AutoFlush, write one log line and exit without
                    // starting the server.
                    if (AttachConsole(-1))
                    {
                        var sw = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };
                        Console.SetOut(sw);
                        Console.SetError(sw);
                    }

                    logManager.WriteLog("调试OPC服务开启日志，请按任意键进入OPC服务！");

                    return;
                }
            }

            #endregion

            #region 无参数传入,启动

            logManager.WriteLog("启动OPC服务。");

            Mutex mut = new Mutex(false, "Global\\" + "opcda_{d69bf9ad-a5c6-11dc-9d1a-444553540000}_server");

            try
            {
                if (mut.WaitOne(0, false))
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    // Passing false selects TrayAppContext's non-debug mode; otherwise this path
                    // matches the /debug path.
                    Application.Run(new TrayAppContext(false));
                }
                else
                {
                    MessageBoxUtil.ShowMessageBoxInfo("启动OPC服务失败，Mutex 已存在!");
                }
            }
            finally
            {
                mut.Close();
            }
            #endregion
        }

        /// <summary>
        /// 异常信息格式化消息
        /// </summary>
        /// <param name="e"></param>
        /// <param name="eventType"></param>
        /// <returns></returns>
        private static string FormatExceptionMessage(Exception e, object eventType)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("未经处理的异常");
            sb.AppendLine("时间：" + DateTime.Now.ToString(CultureInfo.InvariantCulture));
            // e is null when the unhandled object is not an Exception, because of the as cast in
            // CurrentDomain_UnhandledException; in that case only the eventType text is recorded.
            if (e != null)
            {
                sb.AppendLine("异常类型：" + e.GetType().Name);
                sb.AppendLine("异常信息：" + e.Message);
                sb.AppendLine("堆栈信息：" + e.StackTrace);
            }
            else
            {
                sb.AppendLine("eventType:" + eventType.ToString());
            }
            sb.AppendLine("----------------------------------------");
            return sb.ToString();
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var str = FormatExceptionMessage(e.ExceptionObject as Exception, e.ToString());
            logManager.WriteLog(str);
        }

        private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            var str = FormatExceptionMessage(e.Exception, e.ToString());
            logManager.WriteLog(str);
        }

        private static void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            logManager.WriteLog("未观察到的错误");
            // Each inner exception is logged on its own, then the aggregate itself. SetObserved
            // marks the exception as handled, so the runtime's escalation policy for unobserved
            // tasks does not apply.
            List<Exception> List = e.Exception.InnerExceptions.ToList();
            foreach (var ex in List)
            {
                logManager.WriteException(ex);
            }
            logManager.WriteException(e.Exception);
            e.SetObserved();
        }

        private static void RegisterServer()
        {
            try
            {
                string appid = AppSettingsHelper.GetString("OPCServerAppid");
                string filePath = Application.StartupPath + "\\RegistryUpdate.Txt";
                // The registry file goes to the startup folder, and /stop deletes the same file
                // name. A false result is logged as the file having been generated, not as a
                // failure.
                bool success = FBoxOpcServer.Opc.WtOpCsvrManager.UpdateRegistry(ExeName, appid, appid, filePath);
                logManager.WriteLog(success ? "注册成功" : "生成注册文件成功");
            }
            catch (Exception ex)
            {
                logManager.WriteException(ex);
            }
        }

        private static void UnRegisterServer()
        {
            try
            {
                bool success;
                string appid = AppSettingsHelper.GetString("OPCServerAppid");
                // appid comes from the same OPCServerAppid setting used at registration, so the
                // two calls match.
                success = FBoxOpcServer.Opc.WtOpCsvrManager.UnregisterServer(ExeName, appid);
                logManager.WriteLog(success ? "注销成功" : "注销失败");

            }
            catch (Exception ex)
            {
                // Exceptions are logged, not rethrown, so /stop goes on with its cleanup.
                logManager.WriteLog(ex);
            }
        }
    }
}
