using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace AlimBlink.Tests
{
    public class TrayAppTests
    {
        [Fact]
        public void NewNotificationBlinksInItsAppsColour()
        {
            Scratch.Reset();
            Settings settings = Settings.Load();
            settings.Rules.First(r => r.App == "Teams").On = false;
            settings.Save();
            string feed = Path.Combine(Scratch.Home, "notifications.txt");
            // There are 30 placeholder apps plus one more, so the recent-apps list overflows its
            // limit.
            File.WriteAllLines(feed, Enumerable.Range(1, 30).Select(i => i + " 앱" + i).Concat(new[] { "31 카카오톡" }));
            Environment.SetEnvironmentVariable("STUB_NOTIFICATIONS", feed);

            TrayApp app = new TrayApp(new EventWaitHandle(false, EventResetMode.AutoReset), false, false);
            try
            {
                Scratch.Call(app, "Start");
                Scratch.Call(app, "PollToasts");
                Assert.Contains("알림 감지 준비 완료", Scratch.LogText());
                Assert.DoesNotContain("반짝:", Scratch.LogText());

                File.AppendAllLines(feed, new[] { "32 카카오톡", "33 Microsoft Teams", "34 알림깜빡이 테스트" });
                Scratch.Call(app, "PollToasts");

                string log = Scratch.LogText();
                Assert.Contains("반짝: 카카오톡 (#FFD000)", log);
                Assert.Contains("알림(꺼 둔 앱): Microsoft Teams", log);
                // A notification whose app name is the program's own leaves no log line.
                Assert.DoesNotContain("알림깜빡이 테스트", log);
                object blinker = Scratch.Field(app, "blinker");
                // #FFD000 is compared as ARGB because shownColor holds an unnamed colour.
                Assert.Equal(Color.FromArgb(0xFF, 0xD0, 0x00).ToArgb(), ((Color)Scratch.Field(blinker, "shownColor")).ToArgb());

                var recent = Settings.Load().Recent;
                Assert.Equal(30, recent.Count);
                // Newest first: Teams, then the messenger, then the placeholder apps; the
                // messenger appears once although it was seen twice, the program's own
                // notification is left out, and the oldest, 앱1, falls off at 30.
                Assert.Equal(new[] { "Microsoft Teams", "카카오톡", "앱30" }, recent.Take(3));
                Assert.DoesNotContain("앱1", recent);
            }
            finally
            {
                // Quit runs even when an assertion fails, so the tray and blinker are torn down.
                Scratch.Call(app, "Quit");
            }
        }
    }
}
