using System;
using System.Threading;
using System.Windows.Forms;

namespace AlimBlink
{
    /// <summary>
    /// Runs a single instance. A second start only asks the running one to open its settings.
    /// /startup marks a start by Windows, /installed the first start after installing.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // Local\ scopes both names to the login session. created is false when another
            // instance already owns the mutex.
            using (var mutex = new Mutex(true, @"Local\AlimBlink_Running", out bool created))
            using (var openSignal = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\AlimBlink_Open"))
            {
                if (!created)
                {
                    // Already running: ask it to open the settings.
                    openSignal.Set();
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Flags are found anywhere among the arguments.
                bool startupRun = Array.IndexOf(args, "/startup") >= 0;
                bool justInstalled = Array.IndexOf(args, "/installed") >= 0;
                Application.Run(new TrayApp(openSignal, startupRun, justInstalled));
                // Keeps the mutex reachable until the message loop ends.
                GC.KeepAlive(mutex);
            }
        }
    }
}
