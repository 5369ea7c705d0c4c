/*
 * Watches Windows toast notifications in two ways: a one-second poll of the notification listener,
 * and a 300 ms check of popups on screen. Both hand each new app name to Notify, which looks up
 * that app's rule and queues a blink. The constructor builds the tray menu and uses a 200 ms timer
 * to run Start and the first-run actions once the message loop is running. The settings field is
 * shared: polling adds apps to its Recent list and saves it, and the settings window edits a clone
 * that replaces the field when it is saved.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace AlimBlink
{
    /// Tray icon that watches Windows notifications and blinks the screen edge
    /// in the color set for the app that sent them.
    /// Holds the tray menu, the start-with-Windows switch and the list of recently seen apps.
    class TrayApp : ApplicationContext
    {
        /// <summary>
        /// Per-user Run key. The RunName value holds the quoted executable path followed by
        /// /startup, which is how Program tells a start by Windows from a manual one.
        /// </summary>
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string RunName = "AlimBlink";

        /// <summary>
        /// Auto-reset event that another instance sets. FastTick tests it without blocking, and the
        /// auto-reset means each Set opens the settings exactly once.
        /// </summary>
        readonly EventWaitHandle openSignal;
        readonly NotifyIcon tray = new NotifyIcon();
        readonly Blinker blinker = new Blinker();
        readonly PopupWatcher popups = new PopupWatcher();
        readonly System.Windows.Forms.Timer toastTimer = new System.Windows.Forms.Timer();   // reads the notification list
        readonly System.Windows.Forms.Timer fastTimer = new System.Windows.Forms.Timer();    // watches notification popups on screen

        /// <summary>
        /// Replaced as a whole after the settings window saves. The lambdas below read this field
        /// each time they run, so they always use the current object.
        /// </summary>
        Settings settings;
        Windows.UI.Notifications.Management.UserNotificationListener listener;
        /// <summary>
        /// Null until the first successful read. After that it holds every notification id already
        /// handled, and nothing in this class ever removes entries from it.
        /// </summary>
        System.Collections.Generic.HashSet<uint> seen;
        SettingsWindow window;
        /// <summary>
        /// Guards against re-entry, because PollToasts is async void and the next timer tick can
        /// fire while an earlier await is still pending.
        /// </summary>
        bool polling;
        /// <summary>
        /// Makes the access balloon appear once for each stretch of denied access. It is reset as
        /// soon as a poll finds access allowed again.
        /// </summary>
        bool accessWarned;
        string lastError = "";
        string lastPopupError = "";
        /// <summary>
        /// Decides what the next balloon click opens. Each Balloon call overwrites it, so the most
        /// recent balloon wins.
        /// </summary>
        bool balloonOpensAccess;

        readonly ToolStripMenuItem enabledItem = new ToolStripMenuItem("알림 감지 켜기");
        readonly ToolStripMenuItem autoItem = new ToolStripMenuItem("윈도우 켤 때 자동 실행");

        public TrayApp(EventWaitHandle openSignal, bool startedByWindows, bool justInstalled)
        {
            this.openSignal = openSignal;
            // Read before the Save below, so that it reflects the state at launch. The deferred
            // start uses it later to open the settings on a first run.
            var firstRun = !Settings.Exists;
            settings = Settings.Load();
            if (firstRun) settings.Save();

            // Menu
            var menu = new ContextMenuStrip();
            menu.Items.Add(new ToolStripMenuItem("알림깜빡이 0.9.8 테스트 버전 · SELRORA") { Enabled = false });
            menu.Items.Add(new ToolStripSeparator());
            var open = new ToolStripMenuItem("알림 설정...");
            open.Font = new System.Drawing.Font(open.Font, System.Drawing.FontStyle.Bold);
            open.Click += (_, __) => OpenSettings();
            menu.Items.Add(open);
            menu.Items.Add("시험 반짝", null, (_, __) =>
            {
                // The test blink uses the Other rule's color with the global style, and it ignores
                // whether detection is switched on.
                blinker.Blink(Settings.Parse(settings.Other.Color), settings.Global);
            });
            menu.Items.Add(new ToolStripSeparator());
            enabledItem.Checked = true;
            enabledItem.CheckOnClick = true;
            // Switching detection off stops the current blink, and Notify then ignores new
            // notifications. Polling and the popup checks keep running, so the recent list still
            // grows.
            enabledItem.CheckedChanged += (_, __) =>
            {
                UpdateTrayText();
                if (!enabledItem.Checked) blinker.Stop();
            };
            menu.Items.Add(enabledItem);
            autoItem.Click += (_, __) => ToggleAutoStart();
            menu.Items.Add(autoItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("윈도우 알림 접근 설정 열기", null, (_, __) => OpenAccessSettings());
            menu.Items.Add("감지 기록 보기", null, (_, __) =>
            {
                if (!System.IO.File.Exists(Log.FilePath))
                {
                    Log.Write("아직 기록이 없습니다.");
                }
                System.Diagnostics.Process.Start("notepad.exe", "\"" + Log.FilePath + "\"");
            });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("끝내기", null, (_, __) => Quit());
            // The auto-start check mark is reread from the registry every time the menu opens, so
            // changes made outside the app show up.
            menu.Opening += (_, __) => autoItem.Checked = IsAutoStart();

            // tray
            tray.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            tray.ContextMenuStrip = menu;
            tray.MouseDoubleClick += (_, e) =>
            {
                if (e.Button == MouseButtons.Left) OpenSettings();
            };
            tray.BalloonTipClicked += (_, __) =>
            {
                if (balloonOpensAccess) OpenAccessSettings();
                else OpenSettings();
            };
            UpdateTrayText();
            tray.Visible = true;
            Log.Write("시작");

            toastTimer.Interval = 1000;
            toastTimer.Tick += (_, __) => PollToasts();
            fastTimer.Interval = 300;
            fastTimer.Tick += (_, __) => FastTick();

            // Start once the message loop is running.
            var first = new System.Windows.Forms.Timer { Interval = 200 };
            first.Tick += (_, __) =>
            {
                first.Stop();
                first.Dispose();
                Start();
                // After a first run the settings open; after installing, the demo runs. Otherwise
                // a reminder balloon appears only for a manual start that is not a first run.
                if (firstRun) OpenSettings();
                if (justInstalled) ShowDemo();
                else if (!firstRun && !startedByWindows)
                    Balloon("알림깜빡이가 켜져 있습니다. 아이콘을 두 번 누르면 설정이 열립니다.", false);
            };
            first.Start();
        }

        /// Right after installing, shows what a blink looks like.
        void ShowDemo()
        {
            Balloon("설치를 마쳤습니다. 알림이 오면 이렇게 화면 가장자리가 반짝입니다. 아이콘을 두 번 누르면 설정이 열립니다.", false);
            // The 1.5 second delay lets the install balloon show before the demo blink starts.
            var t = new System.Windows.Forms.Timer { Interval = 1500 };
            t.Tick += (_, __) =>
            {
                t.Stop();
                t.Dispose();
                blinker.Demo(settings.Global);
            };
            t.Start();
        }

        /// <summary>
        /// Adapts a WinRT async operation to a Task. Completed yields the result, Error faults the
        /// task with the operation's ErrorCode, and any other status cancels it.
        /// </summary>
        static System.Threading.Tasks.Task<T> Wait<T>(Windows.Foundation.IAsyncOperation<T> operation)
        {
            var done = new System.Threading.Tasks.TaskCompletionSource<T>();
            operation.Completed = (o, status) =>
            {
                if (status == Windows.Foundation.AsyncStatus.Completed) done.TrySetResult(o.GetResults());
                else if (status == Windows.Foundation.AsyncStatus.Error) done.TrySetException(o.ErrorCode);
                else done.TrySetCanceled();
            };
            return done.Task;
        }

        /// <summary>
        /// fastTimer starts first, so the open signal and popup checks work even if the listener
        /// fails. Access is requested only while its status is Unspecified. toastTimer starts
        /// regardless, and PollToasts handles denied access or a null listener itself.
        /// </summary>
        async void Start()
        {
            fastTimer.Start();
            try
            {
                listener = Windows.UI.Notifications.Management.UserNotificationListener.Current;
                if (listener.GetAccessStatus() == Windows.UI.Notifications.Management.UserNotificationListenerAccessStatus.Unspecified)
                    await Wait(listener.RequestAccessAsync());
            }
            catch (Exception ex) { Log.Write("알림 접근 요청 문제: " + ex.Message); }
            toastTimer.Start();
        }

        async void PollToasts()
        {
            if (polling || listener == null) return;
            polling = true;
            try
            {
                var access = listener.GetAccessStatus();
                if (access != Windows.UI.Notifications.Management.UserNotificationListenerAccessStatus.Allowed)
                {
                    if (!accessWarned)
                    {
                        accessWarned = true;
                        Log.Write("알림 접근이 허용되지 않음: " + access);
                        Balloon("윈도우 알림 접근이 꺼져 있습니다. 여기를 눌러 설정에서 켜 주세요.", true);
                    }
                    return;
                }
                accessWarned = false;
                var list = await Wait(listener.GetNotificationsAsync(Windows.UI.Notifications.NotificationKinds.Toast));
                // The first read only records what is already there; only later notifications blink.
                bool beginning = seen == null;
                if (beginning)
                {
                    seen = new System.Collections.Generic.HashSet<uint>();
                    Log.Write("알림 감지 준비 완료");
                }
                bool changed = false;
                foreach (var n in list)
                {
                    // An id already in seen has been handled, either blinked or skipped. This
                    // app's own notifications are still added here before being skipped.
                    if (!seen.Add(n.Id)) continue;

                    var app = "알 수 없는 앱";
                    try { app = n.AppInfo.DisplayInfo.DisplayName; }
                    catch (Exception) { }

                    // Skip this program's own notifications.
                    if (app.Contains("알림깜빡이")) continue;
                    // Runs on the first read as well, so apps already in the notification center
                    // fill the recent list without blinking.
                    changed |= Remember(app);
                    if (!beginning) Notify(app);
                }
                // Save only when the recent list changed.
                if (changed) settings.Save();
                // A successful poll clears the last error, so a recurring problem gets logged
                // again. FastTick keeps its own last error, which this leaves alone.
                lastError = "";
            }
            catch (Exception ex)
            {
                // Log a repeating problem only once, until the message changes.
                if (ex.Message != lastError)
                {
                    lastError = ex.Message;
                    Log.Write("알림 읽기 문제: " + ex.Message);
                }
            }
            finally { polling = false; }
        }

        /// Keeps apps seen for the first time, newest first, so they can be picked in the settings window.
        /// Returns whether there have been any changes.
        bool Remember(string app)
        {
            // Names are matched exactly. For example, with 30 entries a new app inserted at the
            // front makes 31, and RemoveRange(30, 1) drops the oldest.
            if (settings.Recent.Contains(app)) return false;
            settings.Recent.Insert(0, app);
            if (settings.Recent.Count > 30)
                settings.Recent.RemoveRange(30, settings.Recent.Count - 30);
            return true;
        }

        void Notify(string app)
        {
            if (!enabledItem.Checked) return;
            // A null rule is logged as a switched-off app and does not blink. Otherwise the rule's
            // color is parsed and queued with the style that StyleOf picks for that rule.
            var rule = settings.Match(app);
            Log.Write(rule == null ? "알림(꺼 둔 앱): " + app : "반짝: " + app + " (" + rule.Color + ")");
            if (rule != null) blinker.Enqueue(Settings.Parse(rule.Color), settings.StyleOf(rule));
        }

        /// Opens the settings when another instance asks for it,
        /// and checks the notification popups shown on screen.
        void FastTick()
        {
            // A zero timeout tests the event without blocking this UI tick, and consumes the
            // signal.
            if (openSignal.WaitOne(0)) OpenSettings();
            try
            {
                foreach (var app in popups.Check()) Notify(app);
            }
            catch (Exception ex)
            {
                if (ex.Message != lastPopupError)
                {
                    lastPopupError = ex.Message;
                    Log.Write("알림창 확인 문제: " + ex.Message);
                }
            }
        }

        void OpenSettings()
        {
            // Only one window exists at a time. A second request brings the open window to the
            // front.
            if (window != null)
            {
                window.Activate();
                return;
            }
            try
            {
                // The window edits a clone, so changes reach the live settings only through Saved.
                // The recent list is passed as a function returning a fresh copy, so the window
                // can see apps gathered after it opened.
                window = new SettingsWindow(settings.Clone(), () => new System.Collections.Generic.List<string>(settings.Recent), blinker);
                window.Saved += result =>
                {
                    // Keep the recent list gathered while the window was open.
                    result.Recent = settings.Recent;
                    result.Save();
                    settings = result.Clone();
                };
                // Clearing the field on close lets the next request build a new window.
                window.Closed += () => window = null;
                window.Show();
            }
            catch (Exception ex)
            {
                // Cleared so that a failed construction does not block later attempts.
                window = null;
                Log.Write("설정창 문제: " + ex);
                MessageBox.Show("설정창을 열지 못했습니다.\n" + ex.Message, "알림깜빡이");
            }
        }

        void Balloon(string text, bool access)
        {
            balloonOpensAccess = access;
            tray.ShowBalloonTip(5000, "알림깜빡이", text, ToolTipIcon.Info);
        }

        void UpdateTrayText()
        {
            tray.Text = "알림깜빡이(테스트 버전) - " + (enabledItem.Checked ? "켜짐" : "잠시 꺼짐");
        }

        static void OpenAccessSettings()
        {
            // The ms-settings URI opens the Windows notification privacy page. A failure is only
            // logged.
            try { System.Diagnostics.Process.Start("ms-settings:privacy-notifications"); }
            catch (Exception ex) { Log.Write("설정 열기 실패: " + ex.Message); }
        }

        static bool IsAutoStart()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RunKey))
                return key != null && key.GetValue(RunName) != null;
        }

        void ToggleAutoStart()
        {
            // CreateSubKey opens the Run key or creates it. An existing value is deleted;
            // otherwise it is written. The check mark is then reread from the registry rather than
            // flipped.
            using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (key.GetValue(RunName) != null) key.DeleteValue(RunName, false);
                else key.SetValue(RunName, "\"" + Application.ExecutablePath + "\" /startup");
            }
            autoItem.Checked = IsAutoStart();
        }

        /// <summary>
        /// Stops both timers and the blinker, then hides and disposes the icon so it leaves the
        /// tray. ExitThread ends Application.Run in Main, whose using blocks then dispose the mutex
        /// and the event.
        /// </summary>
        void Quit()
        {
            Log.Write("끝");
            toastTimer.Stop();
            fastTimer.Stop();
            blinker.Stop();
            tray.Visible = false;
            tray.Dispose();
            ExitThread();
        }
    }
}
