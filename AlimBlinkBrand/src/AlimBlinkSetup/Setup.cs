/*
 * Installs, updates and removes the app for the current user. The app is written from an embedded
 * resource into a folder under local application data, shortcuts are made through the shell's COM
 * link object, and Run and Uninstall keys are written under HKCU. The same executable also acts as
 * the remover: Install copies it next to the app, the Uninstall registry entry calls that copy
 * with /uninstall, and RunsAsRemover tells the two roles apart by the running path. Main chooses
 * between uninstall, silent install and the windowed SetupWindow from the command line. Both
 * Install and Uninstall stop the running app before touching its files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using AlimBlinkBrand;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace AlimBlinkSetup {
    // 셸 바로가기(.lnk)를 만들기 위한 COM 인터페이스 정의.
    // DLL(DllImport) 없이 Windows가 제공하는 ShellLink 기능을 사용합니다.
    [ComImport]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IShellLinkW {
        /// <summary>
        /// COM calls these methods by slot position, so every method must stay in this exact order,
        /// including ones never called here. Otherwise calls land on the wrong native method.
        /// </summary>
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder file, int max, nint data, uint flags);
        void GetIDList(out nint list);
        void SetIDList(nint list);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder name, int max);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder dir, int max);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder args, int max);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short key);
        void SetHotkey(short key);
        void GetShowCmd(out int cmd);
        void SetShowCmd(int cmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder path, int max, out int index);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
        void Resolve(nint hwnd, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }

    /// <summary>
    /// Creating this class with new asks COM for the shell link object by the CLSID above.
    /// CreateLink then casts it to IShellLinkW and IPersistFile.
    /// </summary>
    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    internal class ShellLink {
    }

    static class Installer {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\AlimBlink";
        const string RunName = "AlimBlink";

        /// <summary>
        /// Paths are recomputed on each read from the current user's special folders, so install,
        /// uninstall and the remover all agree on the same locations.
        /// </summary>
        public static string Folder { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs\\알림깜빡이"); } }
        public static string AppExe { get { return Path.Combine(Folder, "알림깜빡이.exe"); } }
        static string RemoveExe { get { return Path.Combine(Folder, "알림깜빡이_제거.exe"); } }
        /// <summary>
        /// True when the running process is the copy placed as the remover. The paths are compared
        /// case-insensitively.
        /// </summary>
        static bool RunsAsRemover { get { return string.Equals(WinForms.Application.ExecutablePath, RemoveExe, StringComparison.OrdinalIgnoreCase); } }
        static string StartLink { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "알림깜빡이.lnk"); } }
        static string DesktopLink { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "알림깜빡이.lnk"); } }

        // 실행 중인 알림깜빡이를 끝냅니다. (설치·제거 전)
        // 실행 파일 이름이 알림깜빡이.exe인 프로세스만 끝냅니다.
        static void StopRunning() {
            // Processes are matched by name without the extension, and each Process object is
            // disposed through using.
            foreach (Process process in Process.GetProcessesByName("알림깜빡이")) using (process) {
                string path;
                try {
                    // Reading MainModule can throw for processes this one is not allowed to
                    // inspect, and those are left running.
                    path = process.MainModule.FileName;
                } catch (Exception) { continue; }
                if (!path.EndsWith("알림깜빡이.exe", StringComparison.OrdinalIgnoreCase)) continue;
                process.Kill();
                // Waiting up to 5 seconds lets the process release its executable before Install
                // overwrites it or Uninstall deletes it.
                process.WaitForExit(5000);
            }
        }

        static void CreateLink(string linkPath, string target) {
            // The working directory is set to the target's folder, and Save with true writes the
            // .lnk file to linkPath.
            IShellLinkW link = (IShellLinkW)new ShellLink();
            link.SetPath(target);
            link.SetWorkingDirectory(Path.GetDirectoryName(target));
            link.SetDescription("알림이 오면 화면 테두리를 반짝입니다");
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(linkPath, true);
        }

        // 이전에 어떻게 설치했는지 살펴봐 체크박스 초기값으로 씁니다.
        public static void CurrentChoices(out bool desktop, out bool autoStart) {
            // Both default to true when no app is installed yet, so a first install offers a
            // desktop shortcut and autostart. After that, they mirror what the last install left:
            // a desktop link file and a Run value.
            desktop = autoStart = true;
            if (!File.Exists(AppExe)) return;
            desktop = File.Exists(DesktopLink);
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey))
                autoStart = run != null && run.GetValue(RunName) != null;
        }

        public static void Install(bool desktop, bool autoStart) {
            // Order matters here. Stopping the app first frees its file for overwriting, and the
            // folder must exist before the app is written into it.
            StopRunning();
            Directory.CreateDirectory(Folder);

            // 이 설치관리자 안에 들어 있는 앱을 꺼냅니다.
            using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.exe"))
            using (FileStream output = new FileStream(AppExe, FileMode.Create, FileAccess.Write))
                resource.CopyTo(output);
            // 제거 기능은 이 설치관리자가 맡습니다. 설치된 제거기에서 실행됐다면 이미 제자리에 있습니다.
            if (!RunsAsRemover)
                File.Copy(WinForms.Application.ExecutablePath, RemoveExe, true);

            // The Start menu link is always recreated. The desktop link is made or removed to
            // match the choice, so a reinstall can turn it off.
            CreateLink(StartLink, AppExe);
            if (desktop) CreateLink(DesktopLink, AppExe); else if (File.Exists(DesktopLink)) File.Delete(DesktopLink);

            // With autoStart, the Run value launches the app with /startup at sign-in. Otherwise
            // the value is removed, and false means no error if it is already gone.
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey)) {
                if (autoStart) run.SetValue(RunName, "\"" + AppExe + "\" /startup");
                else run.DeleteValue(RunName, false);
            }
            // These values fill the app's entry in the Windows installed-programs list.
            // UninstallString and QuietUninstallString run the remover copy, which Main handles as
            // /uninstall and /uninstall /silent.
            using (RegistryKey entry = Registry.CurrentUser.CreateSubKey(UninstallKey)) {
                entry.SetValue("DisplayName", "알림깜빡이 (테스트 버전)");
                entry.SetValue("DisplayVersion", Brand.Version);
                entry.SetValue("Publisher", Brand.Company);
                entry.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                entry.SetValue("DisplayIcon", AppExe);
                entry.SetValue("InstallLocation", Folder);
                entry.SetValue("UninstallString", "\"" + RemoveExe + "\" /uninstall");
                entry.SetValue("QuietUninstallString", "\"" + RemoveExe + "\" /uninstall /silent");
                // EstimatedSize is in kilobytes. For example, 3,000,000 + 1,000,000 bytes gives
                // 4,000,000 / 1024 = 3906.
                entry.SetValue("EstimatedSize", (int)((new FileInfo(AppExe).Length + new FileInfo(RemoveExe).Length) / 1024), RegistryValueKind.DWord);
                // NoModify and NoRepair set to 1 leave only the remove action for this entry.
                entry.SetValue("NoModify", 1, RegistryValueKind.DWord);
                entry.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Undoes Install except for the remover and the folder, which RemoveSelfLater deletes
        /// afterwards because the remover may still be running from there. Missing links, values or
        /// keys are skipped rather than treated as errors.
        /// </summary>
        public static void Uninstall() {
            StopRunning();
            if (File.Exists(StartLink)) File.Delete(StartLink);
            if (File.Exists(DesktopLink)) File.Delete(DesktopLink);
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey, true)) {
                if (run != null) run.DeleteValue(RunName, false);
            }
            Registry.CurrentUser.DeleteSubKey(UninstallKey, false);
            if (File.Exists(AppExe)) File.Delete(AppExe);
        }

        // 스스로를 지우려면 이 프로그램은 이미 종료된 뒤여야 합니다.
        // 잠시 기다린 뒤 지우도록 별도 창 없는 명령을 띄웁니다.
        public static void RemoveSelfLater() {
            if (!RunsAsRemover) {
                // 다른 곳에서 실행됐다면 제거기와 빈 폴더를 바로 지웁니다.
                if (File.Exists(RemoveExe)) File.Delete(RemoveExe);
                // The folder is removed only when it is empty, so anything else left inside keeps
                // it in place.
                if (Directory.Exists(Folder) && Directory.GetFileSystemEntries(Folder).Length == 0) Directory.Delete(Folder);
                return;
            }
            // ping sends 4 echoes about a second apart, giving the remover roughly three seconds
            // to exit and release its file before del runs. rmdir without /s removes the folder
            // only if it is empty by then.
            ProcessStartInfo info = new ProcessStartInfo("cmd.exe", "/c ping -n 4 127.0.0.1 >nul & del \"" + RemoveExe + "\" & rmdir \"" + Folder + "\"");
            info.CreateNoWindow = true;
            info.UseShellExecute = false;
            // Running from the temp folder keeps cmd's current directory out of the folder it is
            // about to remove.
            info.WorkingDirectory = Path.GetTempPath();
            Process.Start(info);
        }
    }

    static class Program {
        [STAThread]
        static int Main(string[] args) {
            List<string> options = new List<string>(args);
            // /silent turns off every message box, and errors then go to standard error instead.
            bool silent = options.Contains("/silent");
            WinForms.Application.EnableVisualStyles();
            WinForms.Application.SetCompatibleTextRenderingDefault(false);
            try {
                if (options.Contains("/uninstall")) {
                    // Declining the question changes nothing and ends with exit code 0.
                    if (!silent && WinForms.MessageBox.Show("알림깜빡이를 제거할까요?\n(색 설정은 남겨 둡니다)", "알림깜빡이", WinForms.MessageBoxButtons.YesNo, WinForms.MessageBoxIcon.Question) != WinForms.DialogResult.Yes) return 0;
                    Installer.Uninstall();
                    if (!silent) WinForms.MessageBox.Show("제거했습니다.", "알림깜빡이");
                    // This runs last so the remover deletes itself only after uninstall has
                    // finished.
                    Installer.RemoveSelfLater();
                } else if (silent) {
                    bool desktop, autoStart;
                    // A silent reinstall keeps the previous desktop and autostart choices.
                    // /nodesktop and /noautostart can only switch them off, never on.
                    Installer.CurrentChoices(out desktop, out autoStart);
                    // 처음 설치에는 옵션이 없으므로 바탕화면과 시작 시 자동 실행을 만든다.
                    Installer.Install(desktop && !options.Contains("/nodesktop"), autoStart && !options.Contains("/noautostart"));
                    // /norun skips launching the app after a silent install.
                    if (!options.Contains("/norun")) Process.Start(Installer.AppExe);
                } else {
                    new SetupWindow().ShowDialog();
                }
                return 0;
            } catch (Exception exception) {
                if (!silent) WinForms.MessageBox.Show("작업하지 못했습니다.\n" + exception.Message, "알림깜빡이", WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Error);
                else Console.Error.WriteLine(exception.ToString());
                return 1;
            }
        }
    }

    /// <summary>
    /// Wraps a window loaded from embedded XAML. Install sets installed and runAfter, and the
    /// Closed handler reads them; installed also switches the action button from installing to
    /// closing.
    /// </summary>
    class SetupWindow {
        readonly Window window;
        bool installed = false;
        bool runAfter = false;

        T Find<T>(string name) where T : class {
            T found = window.FindName(name) as T;
            // A name missing from the XAML fails at once, with the name in the message, rather
            // than as a null reference later.
            if (found == null) throw new InvalidOperationException("화면 요소를 찾지 못했습니다: " + name);
            return found;
        }

        public SetupWindow() {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("setup.xaml"))
                window = (Window)XamlReader.Load(stream);
            Brand.Apply(window);

            // The window icon is taken from this executable's own icon and converted to a WPF
            // bitmap. The GDI icon is disposed once it has been copied.
            using (System.Drawing.Icon icon = System.Drawing.Icon.ExtractAssociatedIcon(WinForms.Application.ExecutablePath))
                window.Icon = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            Find<System.Windows.Controls.Image>("BrandLogo").Source = Brand.Logo();
            Find<TextBlock>("BrandLine").Text = Brand.Line;
            Find<TextBlock>("StageBadge").Text = Brand.Stage;

            bool desktop, autoStart;
            // The checkboxes start from CurrentChoices, so a reinstall shows what is installed
            // now.
            Installer.CurrentChoices(out desktop, out autoStart);
            Find<CheckBox>("Desktop").IsChecked = desktop;
            Find<CheckBox>("AutoStart").IsChecked = autoStart;
            // The setup screen pulses in a single red colour.
            Animate(Color.FromRgb(0xFF, 0x3B, 0x1F));

            Find<Button>("ActionButton").Click += delegate { if (installed) window.Close(); else Install(); };
            window.PreviewKeyDown += delegate(object o, System.Windows.Input.KeyEventArgs e) { if (e.Key == Key.Escape) window.Close(); };
            // The app is launched with /installed only after a successful install with RunNow
            // checked, and only once the window has closed. A launch failure is reported, but the
            // install stays complete.
            window.Closed += delegate {
                // 시작창이 닫힌 뒤에는 처음으로 알림깜빡이를 실행합니다.
                // Shell.Application.ShellExecute 대신 Process.Start를 쓰며, DLL Import는 없습니다.
                if (!installed || !runAfter) return;
                try {
                    Process.Start(Installer.AppExe, "/installed");
                } catch (Exception exception) {
                    MessageBox.Show("설치는 마쳤지만 시작하지 못했어요.\n바로가기로 다시 실행해 주세요.\n\n" + exception.Message, "알림깜빡이");
                }
            };
        }

        public void ShowDialog() { window.ShowDialog(); }

        void Animate(params Color[] colors) {
            // Each colour gets a 1.5-second slot, so one cycle lasts 1.5 s times the number of
            // colours. At least one colour is required, because colors[0] is read below.
            ColorAnimationUsingKeyFrames color = new ColorAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever, Duration = TimeSpan.FromSeconds(1.5 * colors.Length) };
            DoubleAnimationUsingKeyFrames pulse = new DoubleAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever, Duration = TimeSpan.FromSeconds(1.5 * colors.Length) };
            for (int i = 0; i < colors.Length; i++) {
                double start = 1.5 * i;
                color.KeyFrames.Add(new DiscreteColorKeyFrame(colors[i], KeyTime.FromTimeSpan(TimeSpan.FromSeconds(start))));
                // Within a slot, the shadow opacity climbs from 0.15 to 1 over 0.35 s, holds until
                // 1 s, then falls back to 0.15 just before the next slot. With one colour, the key
                // times are 0, 0.35, 1 and 1.49 s.
                pulse.KeyFrames.Add(new LinearDoubleKeyFrame(0.15, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(start))));
                pulse.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(start + 0.35))));
                pulse.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(start + 1))));
                pulse.KeyFrames.Add(new LinearDoubleKeyFrame(0.15, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(start + 1.5 - 0.01))));
            }
            // Each call makes new brushes and a new shadow and assigns them, so a later call
            // replaces the previous animated objects instead of re-targeting them.
            SolidColorBrush border = new SolidColorBrush(colors[0]), dot = new SolidColorBrush(colors[0]);
            DropShadowEffect shadow = new DropShadowEffect { BlurRadius = 34, ShadowDepth = 0, Color = colors[0] };
            Border glow = Find<Border>("Glow");
            glow.BorderBrush = border;
            glow.Effect = shadow;
            Find<System.Windows.Shapes.Ellipse>("Dot").Fill = dot;
            // Windows 시각 효과를 끈 경우 애니메이션을 시작하지 않는다.
            if (!SystemParameters.ClientAreaAnimation) return;
            // When animation is off, the border, dot and shadow keep the first colour at the
            // shadow's default full opacity.
            border.BeginAnimation(SolidColorBrush.ColorProperty, color);
            dot.BeginAnimation(SolidColorBrush.ColorProperty, color);
            shadow.BeginAnimation(DropShadowEffect.ColorProperty, color);
            shadow.BeginAnimation(DropShadowEffect.OpacityProperty, pulse);
        }

        void Install() {
            Button button = Find<Button>("ActionButton");
            // The button stays disabled while installing, so a second click cannot start another
            // install.
            button.IsEnabled = false;
            try {
                // RunNow is read before installing, but runAfter is only acted on once installed
                // is true.
                runAfter = Find<CheckBox>("RunNow").IsChecked == true;
                Installer.Install(Find<CheckBox>("Desktop").IsChecked == true, Find<CheckBox>("AutoStart").IsChecked == true);
                installed = true;
                ShowDone();
            } catch (Exception exception) {
                // On failure, installed stays false and the button is re-enabled, so the user can
                // close the app and try again.
                MessageBox.Show(window, "설치하지 못했어요.\n알림깜빡이를 끝낸 뒤 다시 시도해 주세요.\n\n" + exception.Message, "알림깜빡이", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            button.IsEnabled = true;
            // After success, focus moves to the button, which now closes the window.
            if (installed) button.Focus();
        }

        /// <summary>
        /// Swaps the setup panel for the done panel and relabels the button. Since installed is now
        /// true, the next click closes the window and may launch the app.
        /// </summary>
        void ShowDone() {
            Find<TextBlock>("Heading").Text = "설치를 마쳤어요";
            Find<System.Windows.Controls.StackPanel>("SetupBody").Visibility = Visibility.Collapsed;
            Find<System.Windows.Controls.StackPanel>("DoneBody").Visibility = Visibility.Visible;
            Find<Button>("ActionButton").Content = "완료";
            // The glow switches to a single near-white colour.
            Animate(Color.FromRgb(0xF4, 0xF5, 0xF7));
        }
    }
}
