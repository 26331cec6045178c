/*
 * Enforces one running instance per session: the first launch holds a named mutex and runs the
 * shell form, while later launches set a named event and exit.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace Bridelio
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            bool created;
            using (var m = new Mutex(true, "Local\\BridelioKmpHost", out created))
            {
                if (!created)
                {
                    SignalExisting();
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new ShellForm());
                // Keeps the mutex referenced until the form closes.
                GC.KeepAlive(m);
            }
        }

        static void SignalExisting()
        {
            try
            {
                // If the event cannot be opened, the exception is swallowed and the launch exits
                // silently.
                using (var e = EventWaitHandle.OpenExisting("Local\\BridelioKmpActivate"))
                {
                    e.Set();
                }
            }
            catch { }
        }
    }
}
