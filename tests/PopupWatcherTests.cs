/*
 * Fakes a watched messenger's process by copying /bin/sleep under its executable name and feeds
 * PopupWatcher a windows list through STUB_WINDOWS, one "class pid width height style" line per
 * window. A window present when the watcher is made is not reported. Of the later candidates, only
 * one passes every check, and it is reported once. Rejected candidates are logged with their size
 * and style in hex.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace AlimBlink.Tests
{
    public class PopupWatcherTests
    {
        [Fact]
        public void NewPopupOfAWatchedAppIsReportedOnce()
        {
            Scratch.Reset();
            string kakao = Path.Combine(Scratch.Home, "KakaoTalk");
            File.Copy("/bin/sleep", kakao);
            string windows = Path.Combine(Scratch.Home, "windows.txt");
            Environment.SetEnvironmentVariable("STUB_WINDOWS", windows);
            using (Process process = Process.Start(kakao, "60"))
            {
                try
                {
                    int own = Process.GetCurrentProcess().Id;
                    // This window exists before the watcher is created, so the first Check treats
                    // it as already seen.
                    File.WriteAllLines(windows, new[] { "EVA_Window_Dblclk " + process.Id + " 300 200 80088" });
                    PopupWatcher watcher = new PopupWatcher();
                    Assert.Empty(watcher.Check());

                    // Candidates in order: owned by this test process, 600 wide, style lacking the
                    // 0x80000 bits, another class, and the one that matches.
                    File.AppendAllLines(windows, new[]
                    {
                        "EVA_Window_Dblclk " + own + " 300 200 80088",
                        "EVA_Window_Dblclk " + process.Id + " 600 200 80088",
                        "EVA_Window_Dblclk " + process.Id + " 300 200 88",
                        "Notepad " + process.Id + " 300 200 80088",
                        "EVA_Window_Dblclk " + process.Id + " 300 200 80088",
                    });
                    Assert.Equal(new[] { "카카오톡" }, watcher.Check());
                    // A second Check with no new windows reports nothing.
                    Assert.Empty(watcher.Check());

                    string log = Scratch.LogText();
                    Assert.Contains("카톡 새 창: EVA_Window_Dblclk 600x200 속성=00080088 알림창판정=False", log);
                    Assert.Contains("카톡 새 창: EVA_Window_Dblclk 300x200 속성=00000088 알림창판정=False", log);
                    Assert.Single(log.Split('\n'), line => line.Contains("알림창판정=True"));
                    // Windows of another class are not even logged.
                    Assert.DoesNotContain("Notepad", log);
                }
                finally { process.Kill(); }
            }
        }
    }
}
