/*
 * Runs the real Installer against the scratch HOME and checks the program copy, remover, shortcuts
 * and per-user registry entries it leaves. It then reinstalls with other choices, reads the
 * choices back, and uninstalls. Each test starts with ResetWithDesktop, so no earlier install is
 * left and the desktop folder exists. Read gives null both for a missing key and for a missing
 * value, which lets the tests show that an entry was removed.
 */
using System;
using System.IO;
using AlimBlinkSetup;
using Microsoft.Win32;
using Xunit;

namespace AlimBlink.Tests
{
    // Mono keeps the registry under the scratch HOME, and gives the Start menu no folder of its own,
    // so the Start-menu shortcut lands in the current folder, which Scratch.Reset sets to HOME.
    public class InstallerTests
    {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\AlimBlink";

        /// <summary>
        /// The remover lives in the install folder beside the program.
        /// </summary>
        static string Remover { get { return Path.Combine(Installer.Folder, "알림깜빡이_제거.exe"); } }
        static string StartLink { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "알림깜빡이.lnk"); } }
        static string DesktopLink { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "알림깜빡이.lnk"); } }

        /// <summary>
        /// OpenSubKey returns null when the key is absent, and GetValue returns null when the name
        /// is absent.
        /// </summary>
        static object Read(string key, string name)
        {
            using (RegistryKey open = Registry.CurrentUser.OpenSubKey(key))
                return open == null ? null : open.GetValue(name);
        }

        static void ResetWithDesktop()
        {
            Scratch.Reset();
            // Reset empties HOME, so the folder that DesktopLink points into is made here, before
            // any install.
            Directory.CreateDirectory(Path.GetDirectoryName(DesktopLink));
        }

        [Fact]
        public void SilentInstallPutsTheProgramShortcutsAndEntriesInPlace()
        {
            ResetWithDesktop();
            Installer.Install(true, true);

            // The installed program is a byte-for-byte copy of the assembly that holds Settings.
            Assert.Equal(File.ReadAllBytes(typeof(Settings).Assembly.Location), File.ReadAllBytes(Installer.AppExe));
            Assert.True(File.Exists(Remover));
            // Both shortcuts are read as plain text with target, working folder and description
            // lines, and must match exactly, including the final newline.
            string link = "target=" + Installer.AppExe + "\nworking folder=" + Installer.Folder + "\ndescription=알림이 오면 화면 테두리를 반짝입니다\n";
            Assert.Equal(link, File.ReadAllText(StartLink));
            Assert.Equal(link, File.ReadAllText(DesktopLink));
            // The Run value quotes the path and adds /startup, so a path containing spaces still
            // parses.
            Assert.Equal("\"" + Installer.AppExe + "\" /startup", Read(RunKey, "AlimBlink"));
            Assert.Equal("알림깜빡이 (테스트 버전)", Read(UninstallKey, "DisplayName"));
            Assert.Equal("0.9.8", Read(UninstallKey, "DisplayVersion"));
            Assert.Equal("\"" + Remover + "\" /uninstall", Read(UninstallKey, "UninstallString"));
            Assert.Equal("\"" + Remover + "\" /uninstall /silent", Read(UninstallKey, "QuietUninstallString"));
            // EstimatedSize is the two executables' combined size in KiB, truncated: for example,
            // 1,500,000 and 600,000 bytes give 2,100,000 / 1024 = 2050.
            Assert.Equal((int)((new FileInfo(Installer.AppExe).Length + new FileInfo(Remover).Length) / 1024), Read(UninstallKey, "EstimatedSize"));

            // Reinstalling with both choices off removes the desktop shortcut and the Run value
            // but keeps the Start-menu shortcut.
            Installer.Install(false, false);
            Assert.True(File.Exists(StartLink));
            Assert.False(File.Exists(DesktopLink));
            Assert.Null(Read(RunKey, "AlimBlink"));
        }

        [Fact]
        public void ChoicesAreOnBeforeAnInstallThenMirrorIt()
        {
            ResetWithDesktop();
            bool desktop, autoStart;
            Installer.CurrentChoices(out desktop, out autoStart);
            // With nothing installed, both choices report as on.
            Assert.True(desktop && autoStart);

            // The first argument is the desktop shortcut and the second is starting with Windows;
            // CurrentChoices then reports whichever the last install set.
            Installer.Install(false, true);
            Installer.CurrentChoices(out desktop, out autoStart);
            Assert.False(desktop);
            Assert.True(autoStart);

            Installer.Install(true, false);
            Installer.CurrentChoices(out desktop, out autoStart);
            Assert.True(desktop);
            Assert.False(autoStart);
        }

        [Fact]
        public void UninstallLeavesTheRemoverWhichThenRemovesItselfAndTheFolder()
        {
            ResetWithDesktop();
            Installer.Install(true, true);

            Installer.Uninstall();
            Assert.False(File.Exists(StartLink));
            Assert.False(File.Exists(DesktopLink));
            Assert.False(File.Exists(Installer.AppExe));
            Assert.Null(Read(RunKey, "AlimBlink"));
            Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
            // Uninstall leaves only the remover behind in the install folder.
            Assert.True(File.Exists(Remover));

            Installer.RemoveSelfLater();
            // The folder is already gone when RemoveSelfLater returns.
            Assert.False(Directory.Exists(Installer.Folder));
        }
    }
}
