using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Synapse.Tests
{
    /// <summary>
    /// The tests' own folder for the files they write; the program's data folder
    /// (LocalApplicationData, XDG_DATA_HOME under Mono) is pointed inside it.
    /// </summary>
    internal static class TestFolder
    {
        public static readonly string Root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "synapse-tests-" + Process.GetCurrentProcess().Id);

        static TestFolder()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", System.IO.Path.Combine(Root, "data"));
        }

        public static string Path(string name)
        {
            return System.IO.Path.Combine(Root, name);
        }
    }

    /// <summary>
    /// Runs code on the tests' one UI thread, a thread with a Windows Forms synchronization
    /// context and message loop, as the program's UI thread (under Mono that context serves one
    /// thread only, so every Windows Forms test runs there), and answers the dialogs it shows.
    /// </summary>
    internal static class Ui
    {
        private static readonly Control _invoker = start();

        private static Control start()
        {
            Control invoker = null;
            var ready = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                invoker = new Control();
                invoker.CreateControl();
                ready.Set();
                Application.Run();
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne();
            return invoker;
        }

        public static void Run(Action body)
        {
            _invoker.Invoke(body);
        }

        /// <summary>
        /// Once a modal dialog is shown on this thread, hands it to answer.
        /// </summary>
        public static void WhenDialogShown(Action<Form> answer)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible);
                if (dialog != null)
                {
                    timer.Dispose();
                    answer(dialog);
                }
            };
            timer.Start();
        }

        public static List<T> All<T>(Control parent) where T : Control
        {
            var found = new List<T>();
            foreach (Control child in parent.Controls)
            {
                if (child is T)
                {
                    found.Add((T)child);
                }
                found.AddRange(All<T>(child));
            }
            return found;
        }

        public static void Click(Form dialog, string button)
        {
            All<Button>(dialog).First(b => b.Text == button).PerformClick();
        }
    }
}
