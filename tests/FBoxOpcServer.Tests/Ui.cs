using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

namespace FBoxOpcServer.Tests
{
    /// <summary>
    /// Runs form code on its own UI thread, as the program does, and answers every message box that
    /// opens meanwhile, keeping its text.
    /// </summary>
    internal static class Ui
    {
        public static List<string> Run(Action action, DialogResult answer = DialogResult.OK, Action<Form> onForm = null)
        {
            var texts = new List<string>();
            Exception error = null;
            var thread = new Thread(() =>
            {
                var timer = new System.Windows.Forms.Timer { Interval = 50 };
                timer.Tick += (s, e) =>
                {
                    foreach (var form in Application.OpenForms.Cast<Form>().ToList())
                    {
                        if (form.GetType().Name == "MessageBoxForm")
                        {
                            texts.Add((string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form));
                            form.DialogResult = answer;
                        }
                        else if (onForm != null && form.Modal)
                        {
                            // Later, not inside Tick: the timer does not tick again until Tick returns.
                            form.BeginInvoke(new Action(() => onForm(form)));
                        }
                    }
                };
                timer.Start();
                try { action(); }
                catch (Exception ex) { error = ex; }
                timer.Dispose();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
            return texts;
        }

        /// <summary>Runs the message loop for a while, so timers and invoked calls are served.</summary>
        public static void Pump(int milliseconds)
        {
            var end = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }
    }
}
