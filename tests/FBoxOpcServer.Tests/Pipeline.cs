using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace FBoxOpcServer.Tests
{
    /// <summary>
    /// The program as its user starts it: TrayAppContext(false) shows FBoxLogin, where a wrong password
    /// is tried first, then the data file's user with the password remembered. Its FBoxOpcController
    /// is the one controller of the test process; its tags are published through the OPC runtime
    /// stand-in on OpcClient.Port.
    /// </summary>
    internal static class Pipeline
    {
        private static object context;

        /// <summary>What the sign-in dialog said on the way, and the tray balloon after it.</summary>
        public static List<string> SignInMessages { get; private set; }

        public static string SignInBalloon { get; private set; }

        public static Type TrayAppContextType
        {
            get { return typeof(FBoxOpcController).Assembly.GetType("OpcTrayHost.TrayAppContext"); }
        }

        public static object Context
        {
            get
            {
                lock (typeof(Pipeline))
                {
                    if (context == null)
                    {
                        var attempt = 0;
                        var busy = false;
                        SignInMessages = Ui.Run(() => context = Activator.CreateInstance(TrayAppContextType, new object[] { false }), onForm: form =>
                        {
                            if (!(form is FBoxLogin) || busy) return;
                            busy = true;
                            attempt++;
                            Ui.Field<ComboBox>(form, "userNameComboBox").Text = "operator";
                            Ui.Field<TextBox>(form, "passwordTextBox").Text = attempt == 1 ? "wrong" : "secret";
                            Ui.Field<CheckBox>(form, "rememberPasswordCheckBox").Checked = true;
                            Ui.Field<Button>(form, "loginButton").PerformClick();
                            busy = false;
                        });
                        SignInBalloon = Balloon(context);
                    }
                    return context;
                }
            }
        }

        public static FBoxOpcController Controller
        {
            get { return Ui.Field<FBoxOpcController>(Context, "opcController"); }
        }

        /// <summary>Runs one of TrayAppContext's event handlers, as its tray icon or menu does.</summary>
        public static void Handle(object trayContext, string handler)
        {
            trayContext.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(trayContext, new object[] { null, EventArgs.Empty });
        }

        /// <summary>Clicks the tray menu item that has this text.</summary>
        public static void Click(object trayContext, string text)
        {
            Ui.Field<ContextMenuStrip>(trayContext, "trayMenu").Items.Cast<ToolStripItem>().Single(i => i.Text == text).PerformClick();
        }

        public static string Balloon(object trayContext)
        {
            return Ui.Field<NotifyIcon>(trayContext, "trayIcon").BalloonTipText;
        }
    }
}
