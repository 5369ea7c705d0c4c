/*
 * Runs a modeless settings editor, loaded from an embedded XAML resource, that changes the given
 * Settings object in place. A list holds an entry with no rule first, then the numbered app rules,
 * then the Other rule. Picking an entry sets current and calls ShowDetail, which pushes that
 * entry's style into the controls. While it does, the loading flag keeps the controls' handlers
 * from writing back. Control handlers go through Change, which edits the style shown and redraws a
 * preview whose edges a timer fades in and out. Closing compares a snapshot with the one taken at
 * construction and can raise Saved for the owner to persist.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Forms.Integration;
using WinColorDialog = System.Windows.Forms.ColorDialog;
using WinDialogResult = System.Windows.Forms.DialogResult;
using WinNative = System.Windows.Forms.NativeWindow;

namespace AlimBlink
{
    public class SettingsWindow
    {
        /// <summary>
        /// Every named element is looked up through this window, so the XAML names must match the
        /// strings passed to Find.
        /// </summary>
        private readonly Window window;
        private readonly Settings settings;
        private readonly Func<List<string>> recent;
        private readonly Blinker blinker;
        /// <summary>
        /// Snapshot of the settings taken before any edit, compared on closing to decide whether to
        /// ask about unsaved changes.
        /// </summary>
        private readonly string original;
        /// <summary>
        /// Selected list entry; it stays null until the first selection, which is why
        /// AnimatePreview checks for null.
        /// </summary>
        private RuleItem current;
        /// <summary>
        /// True while ShowDetail fills the controls, so the Checked, ValueChanged and TextChanged
        /// handlers ignore the changes it makes.
        /// </summary>
        private bool loading;
        /// <summary>
        /// Set by a successful Save or by the cancel button, so OnClosing closes without asking.
        /// </summary>
        private bool saved;

        // 새 앱 규칙은 하양을 뺀 앞쪽 색을 차례로 돌려 쓴다.
        private static readonly string[] Palette = new string[] {
            "#FFD000",            // 노랑
            "#FF8A00", "#FF3B30", // 주황 · 빨강
            "#FF2D92", "#A020F0", // 핫핑크 · 보라
            "#5865F2", "#0078FF", // 남색 · 파랑
            "#00C8FF", "#00C853", "#FFFFFF"   // 하늘색 · 초록 · 하양
        };

        /// <summary>
        /// The order matters: the snapshot comes first, then the window, then Wire before Rebuild,
        /// so the first selection already has a handler that fills the detail pane.
        /// </summary>
        public SettingsWindow(Settings working, Func<List<string>> recent, Blinker blinker)
        {
            this.settings = working;
            this.recent = recent;
            this.blinker = blinker;
            this.original = working.Snapshot();

            // The window and all named controls come from the manifest resource "settings.xaml";
            // Find throws on any name that is missing from it.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("settings.xaml"))
                window = (Window)XamlReader.Load(stream);
            AlimBlinkBrand.Brand.Apply(window);

            // 창이 이 컴퓨터의 작업 영역보다 크면 화면 밖으로 나갈 수 있으므로 여기서 줄입니다.
            window.Height = Math.Min(window.Height, SystemParameters.WorkArea.Height - 20d);
            // MinHeight is lowered along with Height, since a MinHeight above Height would win and
            // undo the shrink; e.g. with a 700 px work area both end up at most 680.
            window.MinHeight = Math.Min(window.MinHeight, window.Height);
            using (System.Drawing.Icon icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath))
                window.Icon = Imaging.CreateBitmapSourceFromHIcon(icon.Handle,
                    System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            // Enables keyboard input for a WPF window shown modeless from a Windows Forms message
            // loop, so typing into the text boxes works.
            ElementHost.EnableModelessKeyboardInterop(window);

            Find<System.Windows.Controls.Image>("BrandLogo").Source = AlimBlinkBrand.Brand.Logo();
            Find<TextBlock>("BrandLine").Text = AlimBlinkBrand.Brand.UpdatedLine;
            Find<TextBlock>("StageBadge").Text = AlimBlinkBrand.Brand.Stage;

            Wire();
            // Selecting the first entry raises SelectionChanged, which sets current and shows its
            // detail.
            Rebuild(null);

            // A 30 ms tick gives about 33 opacity updates per second for the preview edges.
            previewTimer.Interval = TimeSpan.FromMilliseconds(30);
            previewTimer.Tick += delegate { AnimatePreview(); };
            previewTimer.Start();
            window.Closing += OnClosing;
            // Stops the timer once the window is gone, then tells the owner through Closed.
            window.Closed += delegate
            {
                previewTimer.Stop();
                if (Closed != null) Closed();
            };
        }

        public void Show()
        {
            window.Show();
            window.Activate();
        }

        public void Activate()
        {
            // A minimized window is restored first, because Activate alone would leave it
            // minimized.
            if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
            window.Activate();
        }

        public event Action<Settings> Saved;
        public event Action Closed;

        // ---- 공통 ------------------------------------------------------------------

        private T Find<T>(string name) where T : class
        {
            T item = window.FindName(name) as T;
            // Fails loudly, so a control renamed in the XAML shows up as an exception at
            // construction time, when Wire looks up every control.
            if (item == null) throw new InvalidOperationException("화면 요소를 찾지 못했습니다: " + name);
            return item;
        }

        public static Color ToColor(string hex)
        {
            // Any text that cannot be parsed as a color, including null, falls back to white
            // instead of throwing.
            try { return (Color)ColorConverter.ConvertFromString(hex); }
            catch (Exception) { return Colors.White; }
        }

        // ---- 목록 ------------------------------------------------------------------

        private void Rebuild(Rule select)
        {
            ListBox list = Find<ListBox>("RuleList");
            List<RuleItem> items = new List<RuleItem>();
            // The first entry carries no Rule; ShowDetail and the handlers treat it through
            // IsGlobal.
            items.Add(new RuleItem());
            int number = 1;
            foreach (Rule rule in settings.Rules)
            {
                items.Add(new RuleItem { Rule = rule, Number = number++ });
            }
            items.Add(new RuleItem { Rule = settings.Other, IsOther = true });
            list.ItemsSource = items;

            // Falls back to the first entry when select is null or no longer in the list; rules
            // are matched by reference, not by app name.
            RuleItem pick = items[0];
            foreach (RuleItem item in items)
                if (select != null && item.Rule == select) pick = item;
            // Setting SelectedItem raises SelectionChanged, so the detail pane is refilled here
            // without a direct call.
            list.SelectedItem = pick;
            list.ScrollIntoView(pick);
        }

        private void ShowDetail()
        {
            loading = true;
            bool global = current.IsGlobal;
            // An app rule is one that is neither the global entry nor Other; only app rules get
            // the name box and the delete button.
            bool app = !global && !current.IsOther;
            Find<TextBlock>("DetailTitle").Text = current.Title;
            Find<TextBlock>("DetailHint").Text = global ? "여기서 정한 방식이 ‘전체 설정 따름’인 모든 알림에 적용됩니다."
                : current.IsOther ? "목록에 없는 앱의 알림이 오면 이 설정을 씁니다."
                : "앱 이름에 아래 글자가 들어간 알림에 적용됩니다. 위에 있는 번호가 먼저입니다.";

            Find<Button>("DeleteButton").Visibility = Shows(app);
            Find<StackPanel>("NamePanel").Visibility = Shows(app);
            Find<StackPanel>("ColorPanel").Visibility = Shows(!global);
            Find<Border>("ModePanel").Visibility = Shows(!global);
            if (app) Find<TextBox>("NameBox").Text = current.Rule.App;

            if (!global)
            {
                // Checking this radio raises SetCustom, which returns at once because loading is
                // still true.
                Find<RadioButton>(current.Rule.Custom ? "ModeCustom" : "ModeGlobal").IsChecked = true;
                BuildSwatches();
            }
            // Rules that follow the global style hide the style controls and show a note instead;
            // the global entry is always editable.
            bool editable = global || current.Rule.Custom;
            Find<StackPanel>("StylePanel").Visibility = Shows(editable);
            Find<TextBlock>("FollowNote").Visibility = Shows(!editable);

            BlinkStyle style = Shown;
            // Only Count1 to Count5 exist, so the count is clamped: 0 selects Count1 and 9 selects
            // Count5. Speed is not clamped, and a value outside 0 to 2 makes Find throw.
            Find<RadioButton>("Count" + Math.Max(1, Math.Min(5, style.Count))).IsChecked = true;
            Find<RadioButton>("Speed" + style.Speed).IsChecked = true;
            Find<ToggleButton>("SideTop").IsChecked = style.Top;
            Find<ToggleButton>("SideBottom").IsChecked = style.Bottom;
            Find<ToggleButton>("SideLeft").IsChecked = style.Left;
            Find<ToggleButton>("SideRight").IsChecked = style.Right;
            Find<RadioButton>(style.PrimaryOnly ? "ScreenMain" : "ScreenAll").IsChecked = true;
            Find<Slider>("Thickness").Value = style.Thickness;
            Find<Slider>("Strength").Value = style.Strength;
            Find<Slider>("Softness").Value = style.Softness;
            // Cleared before the refresh calls below, which only read the controls and so need no
            // guard.
            loading = false;
            UpdateValues();
            UpdatePreview();
        }

        private static Visibility Shows(bool show) { return show ? Visibility.Visible : Visibility.Collapsed; }

        /// <summary>
        /// Rebuilds the color row each time so the ring marks the current color. The match ignores
        /// case.
        /// </summary>
        private void BuildSwatches()
        {
            WrapPanel panel = Find<WrapPanel>("Swatches");
            panel.Children.Clear();
            bool hit = false;
            foreach (string hex in Palette)
            {
                bool chosen = String.Equals(hex, current.Rule.Color, StringComparison.OrdinalIgnoreCase);
                hit = hit || chosen;
                panel.Children.Add(Swatch(hex, chosen));
            }
            // A color not found in the palette still gets its own marked swatch, so a custom pick
            // stays visible and selectable.
            if (!hit) panel.Children.Add(Swatch(current.Rule.Color, true));

            Button pick = new Button { Content = "직접 고르기", Style = (Style)window.FindResource("Btn"), Margin = new Thickness(4, 0, 0, 6) };
            pick.Click += delegate { PickColor(); };
            panel.Children.Add(pick);
        }

        private UIElement Swatch(string hex, bool chosen)
        {
            Ellipse dot = new Ellipse
            {
                Width = 24, Height = 24,
                Fill = new SolidColorBrush(ToColor(hex)),
                Stroke = new SolidColorBrush(Color.FromArgb(60, 255, 255, 255)), StrokeThickness = 1
            };
            // The ring is what shows the selection: a light border when chosen, transparent
            // otherwise. It is focusable so Space can pick it.
            Border ring = new Border
            {
                Width = 32, Height = 32, CornerRadius = new CornerRadius(16),
                BorderThickness = new Thickness(2),
                BorderBrush = chosen ? new SolidColorBrush(Color.FromRgb(244, 245, 247)) : Brushes.Transparent,
                Background = Brushes.Transparent,
                Child = dot, Margin = new Thickness(0, 0, 4, 6),
                Cursor = Cursors.Hand, Focusable = true,
                ToolTip = hex
            };
            ring.MouseLeftButtonUp += delegate { SetColor(hex); };
            ring.KeyDown += delegate(object o, KeyEventArgs e)
            {
                if (e.Key == Key.Space) { SetColor(hex); e.Handled = true; }
            };
            return ring;
        }

        /// <summary>
        /// Writes the color into the rule, refreshes the list entry, redraws the swatches so the
        /// ring moves, and then updates the preview.
        /// </summary>
        private void SetColor(string hex)
        {
            current.Rule.Color = hex;
            current.Refresh();
            BuildSwatches();
            UpdatePreview();
        }

        // 설정창을 주인으로 삼아 색상 대화상자를 전체 펼친 채로 띄운다.
        private void PickColor()
        {
            Color now = ToColor(current.Rule.Color);
            // (WinColorDialog·WinDialogResult·WinNative 는 파일 앞의 using 별칭으로 정했다.)
            WinNative owner = new WinNative();
            owner.AssignHandle(new WindowInteropHelper(window).Handle);
            try
            {
                // Alpha is dropped both ways; the result is stored as uppercase #RRGGBB, e.g.
                // R=255, G=8, B=0 gives "#FF0800".
                using (WinColorDialog dialog = new WinColorDialog { FullOpen = true, Color = System.Drawing.Color.FromArgb(now.R, now.G, now.B) })
                    if (dialog.ShowDialog(owner) == WinDialogResult.OK)
                        SetColor(String.Format("#{0:X2}{1:X2}{2:X2}", dialog.Color.R, dialog.Color.G, dialog.Color.B));
            }
            finally { owner.ReleaseHandle(); }
        }

        // ---- 미리보기 --------------------------------------------------------------

        private readonly DispatcherTimer previewTimer = new DispatcherTimer();
        private readonly Stopwatch previewWatch = Stopwatch.StartNew();

        /// <summary>
        /// The global entry has no color of its own, so its preview uses a fixed sky blue.
        /// </summary>
        private string PreviewColor { get { return current.IsGlobal ? "#00C8FF" : current.Rule.Color; } }
        /// <summary>
        /// Change writes into the object returned here, so edits land on the global style or on
        /// whatever StyleOf gives for the rule.
        /// </summary>
        private BlinkStyle Shown { get { return current.IsGlobal ? settings.Global : settings.StyleOf(current.Rule); } }

        private void UpdatePreview()
        {
            BlinkStyle style = Shown;
            Color color = ToColor(PreviewColor);
            // Preview edges are thinner than real ones but never under 3 px: thickness 40 gives
            // 11.2, and thickness 5 gives 3.
            double wide = Math.Max(3, style.Thickness * 0.28);
            // Softness sets how far the color stays solid: softness 30 gives 0.7, so the gradient
            // stays full to 0.686, then fades to transparent at the inner end.
            double solid = 1 - style.Softness / 100.0;
            // NaN lets top and bottom stretch across the width and the sides stretch down the
            // height. Each gradient runs from the screen edge inward.
            SetEdge("EdgeTop", style.Top, double.NaN, wide, color, solid, new Point(0, 0), new Point(0, 1));
            SetEdge("EdgeBottom", style.Bottom, double.NaN, wide, color, solid, new Point(0, 1), new Point(0, 0));
            SetEdge("EdgeLeft", style.Left, wide, double.NaN, color, solid, new Point(0, 0), new Point(1, 0));
            SetEdge("EdgeRight", style.Right, wide, double.NaN, color, solid, new Point(1, 0), new Point(0, 0));
            // Restarting the stopwatch replays the blink from its start after every change.
            previewWatch.Restart();
        }

        private void SetEdge(string name, bool on, double width, double height, Color color, double solid, Point from, Point to)
        {
            Rectangle rect = Find<Rectangle>(name);
            rect.Visibility = Shows(on);
            rect.Width = width;
            rect.Height = height;
            LinearGradientBrush fade = new LinearGradientBrush { StartPoint = from, EndPoint = to };
            fade.GradientStops.Add(new GradientStop(color, 0));
            fade.GradientStops.Add(new GradientStop(color, solid * 0.98));
            fade.GradientStops.Add(new GradientStop(Color.FromArgb(0, color.R, color.G, color.B), 1));
            rect.Fill = fade;
        }

        private void AnimatePreview()
        {
            if (current == null) return;
            BlinkStyle style = Shown;
            // One cycle is the blink's Duration plus a 900 ms pause, and the elapsed time wraps
            // around it. Strength scales the level, so strength 80 turns a level of 1 into opacity
            // 0.8.
            long period = Blinker.Duration(style) + 900;
            double level = Blinker.Level(previewWatch.ElapsedMilliseconds % period, style) * style.Strength / 100.0;
            foreach (string name in new[] { "EdgeTop", "EdgeBottom", "EdgeLeft", "EdgeRight" })
                Find<Rectangle>(name).Opacity = level;
        }

        // ---- 입력 ------------------------------------------------------------------

        private void UpdateValues()
        {
            Find<TextBlock>("ThicknessValue").Text = ((int)Find<Slider>("Thickness").Value) + " px";
            Find<TextBlock>("StrengthValue").Text = ((int)Find<Slider>("Strength").Value) + "%";
            Find<TextBlock>("SoftnessValue").Text = ((int)Find<Slider>("Softness").Value) + "%";
        }

        /// <summary>
        /// Single path for style edits: it is skipped while loading, then it mutates the shown
        /// style and refreshes the value labels and the preview.
        /// </summary>
        private void Change(Action<BlinkStyle> change)
        {
            if (loading) return;
            change(Shown);
            UpdateValues();
            UpdatePreview();
        }

        /// <summary>
        /// Only Checked is handled, so the radio that loses its check in the same group does
        /// nothing.
        /// </summary>
        private void Choice(string name, Action<BlinkStyle> change)
        {
            Find<RadioButton>(name).Checked += delegate { Change(change); };
        }

        // 가장자리는 하나도 남기지 않을 수 없다. 마지막 하나를 끄려 하면 다시 켠다.
        private void Side(string name)
        {
            ToggleButton button = Find<ToggleButton>(name);
            button.Click += delegate
            {
                // Click fires after the toggle, so all four off means this click cleared the last
                // side. The button is turned back on and the style is left unchanged.
                if (Find<ToggleButton>("SideTop").IsChecked != true && Find<ToggleButton>("SideBottom").IsChecked != true
                    && Find<ToggleButton>("SideLeft").IsChecked != true && Find<ToggleButton>("SideRight").IsChecked != true)
                {
                    button.IsChecked = true;
                    return;
                }
                SetSides(Find<ToggleButton>("SideTop").IsChecked == true, Find<ToggleButton>("SideBottom").IsChecked == true,
                         Find<ToggleButton>("SideLeft").IsChecked == true, Find<ToggleButton>("SideRight").IsChecked == true);
            };
        }

        /// <summary>
        /// The style is updated first and the buttons are set after it, which lets the presets work
        /// too. Setting IsChecked in code does not raise Click, so this does not loop.
        /// </summary>
        private void SetSides(bool t, bool b, bool l, bool r)
        {
            Change(s => { s.Top = t; s.Bottom = b; s.Left = l; s.Right = r; });
            Find<ToggleButton>("SideTop").IsChecked = t;
            Find<ToggleButton>("SideBottom").IsChecked = b;
            Find<ToggleButton>("SideLeft").IsChecked = l;
            Find<ToggleButton>("SideRight").IsChecked = r;
        }

        private void SetCustom(bool custom)
        {
            // Skipped while loading, for the global entry, and when the mode is unchanged.
            if (loading || current.IsGlobal) return;
            if (current.Rule.Custom == custom) return;
            current.Rule.Custom = custom;
            // The first switch to a custom style starts from a copy of the global style. An
            // existing Style is kept when the rule is switched back and forth.
            if (custom && current.Rule.Style == null) current.Rule.Style = settings.Global.Copy();
            current.Refresh();
            // ShowDetail runs again so the style panel and the follow note swap visibility.
            ShowDetail();
        }

        private void Add(string app)
        {
            app = (app ?? "").Trim();
            // Blank names are ignored and leave the popup open.
            if (app.Length == 0) return;
            Find<Popup>("AddPopup").IsOpen = false;
            // A name that already exists, compared without case, selects that rule instead of
            // adding a duplicate.
            foreach (Rule rule in settings.Rules)
                if (String.Equals(rule.App, app, StringComparison.OrdinalIgnoreCase)) { Rebuild(rule); return; }

            // Cycles through the first nine colors and skips the last one, white: with 3 rules the
            // new one gets "#FF2D92", with 9 it wraps back to "#FFD000".
            Rule added = new Rule(app, Palette[settings.Rules.Count % (Palette.Length - 1)]);
            settings.Rules.Add(added);
            Rebuild(added);
        }

        // 최근에 울린 앱 이름을 후보로 띄운다. 이미 있는 이름은 뺀다.
        private void OpenAdd()
        {
            ListBox box = Find<ListBox>("CandidateList");
            box.Items.Clear();
            // The recent list is read again each time the popup opens.
            foreach (string app in recent())
            {
                if (settings.Rules.Exists(delegate(Rule r) { return String.Equals(r.App, app, StringComparison.OrdinalIgnoreCase); })) continue;
                ListBoxItem item = new ListBoxItem { Content = app, Style = (Style)window.FindResource("Row") };
                item.PreviewMouseLeftButtonUp += delegate { Add(app); };
                item.KeyDown += delegate(object o, KeyEventArgs e)
                {
                    if (e.Key == Key.Return) { Add(app); e.Handled = true; }
                };
                box.Items.Add(item);
            }
            // When every recent app already has a rule, a no-candidate note is shown instead of an
            // empty list.
            box.Visibility = Shows(box.Items.Count > 0);
            Find<TextBlock>("NoCandidate").Visibility = Shows(box.Items.Count == 0);
            Find<TextBox>("CustomName").Text = "";
            Find<Popup>("AddPopup").IsOpen = true;
        }

        // ---- 연결 ------------------------------------------------------------------

        private void Wire()
        {
            ListBox list = Find<ListBox>("RuleList");
            list.SelectionChanged += delegate
            {
                RuleItem picked = list.SelectedItem as RuleItem;
                // Replacing ItemsSource can raise this handler with nothing selected; that case is
                // ignored.
                if (picked == null) return;
                current = picked;
                ShowDetail();
                Find<ScrollViewer>("DetailScroll").ScrollToTop();
            };

            Find<Button>("AddButton").Click += delegate { OpenAdd(); };
            Find<Button>("CustomAdd").Click += delegate { Add(Find<TextBox>("CustomName").Text); };
            Find<TextBox>("CustomName").KeyDown += delegate(object o, KeyEventArgs e)
            {
                if (e.Key == Key.Return) { Add(Find<TextBox>("CustomName").Text); e.Handled = true; }
            };

            Find<Button>("DeleteButton").Click += delegate
            {
                if (current.IsGlobal || current.IsOther) return;
                // Rebuild(null) then selects the first entry, since the deleted rule is gone.
                settings.Rules.Remove(current.Rule);
                Rebuild(null);
            };

            Find<TextBox>("NameBox").TextChanged += delegate
            {
                if (loading || current.IsGlobal || current.IsOther) return;
                // The name is stored untrimmed on each keystroke; trimming and removal of blank
                // names happen only in Save.
                current.Rule.App = Find<TextBox>("NameBox").Text;
                current.Refresh();
                Find<TextBlock>("DetailTitle").Text = current.Title;
            };

            Find<RadioButton>("ModeGlobal").Checked += delegate { SetCustom(false); };
            Find<RadioButton>("ModeCustom").Checked += delegate { SetCustom(true); };

            // n is copied inside the loop so each handler keeps its own value, not the final value
            // of i.
            for (int i = 1; i <= 5; i++) { int n = i; Choice("Count" + n, delegate(BlinkStyle s) { s.Count = n; }); }
            for (int i = 0; i <= 2; i++) { int n = i; Choice("Speed" + n, delegate(BlinkStyle s) { s.Speed = n; }); }
            Choice("ScreenAll", delegate(BlinkStyle s) { s.PrimaryOnly = false; });
            Choice("ScreenMain", delegate(BlinkStyle s) { s.PrimaryOnly = true; });

            Side("SideTop"); Side("SideBottom"); Side("SideLeft"); Side("SideRight");
            Find<Button>("PresetAll").Click += delegate { SetSides(true, true, true, true); };
            Find<Button>("PresetTop").Click += delegate { SetSides(true, false, false, false); };
            Find<Button>("PresetSides").Click += delegate { SetSides(false, false, true, true); };

            Find<Slider>("Thickness").ValueChanged += delegate { Change(s => s.Thickness = (int)Find<Slider>("Thickness").Value); };
            Find<Slider>("Strength").ValueChanged += delegate { Change(s => s.Strength = (int)Find<Slider>("Strength").Value); };
            Find<Slider>("Softness").ValueChanged += delegate { Change(s => s.Softness = (int)Find<Slider>("Softness").Value); };

            // 지금 고른 색과 방식으로 실제 화면 가장자리를 한 번 깜빡여 본다.
            Find<Button>("PreviewButton").Click += delegate { blinker.Blink(Settings.Parse(PreviewColor), Shown); };

            // Save sets saved first, so the Close that follows passes OnClosing without a prompt.
            Find<Button>("SaveButton").Click += delegate { if (Save()) window.Close(); };
            // Closes without the unsaved-changes prompt; edits already written to the working
            // settings are not undone here.
            Find<Button>("CancelButton").Click += delegate { saved = true; window.Close(); };

            window.KeyDown += delegate(object o, KeyEventArgs e)
            {
                if (e.Key != Key.Escape) return;
                e.Handled = true;
                Popup popup = Find<Popup>("AddPopup");
                // Escape closes the add popup first; only a second Escape closes the window, which
                // still goes through OnClosing.
                if (popup.IsOpen) { popup.IsOpen = false; return; }
                window.Close();
            };
        }

        // 저장한다. 실패해도 창을 닫지 않고 남겨 두어 다시 저장하거나 내용을 고쳐 넣을 수 있게 한다.
        private bool Save()
        {
            settings.Rules.RemoveAll(delegate(Rule r) { return String.IsNullOrWhiteSpace(r.App); });
            foreach (Rule rule in settings.Rules) rule.App = rule.App.Trim();
            try
            {
                if (Saved != null) Saved(settings);
                saved = true;
                return true;
            }
            catch (Exception ex)
            {
                // 저장이 실패해도 조용히 닫지 말고, 메모리에 남은 설정을 그대로 보여 주고 다시 시도하게 한다.
                MessageBox.Show(window, "설정을 저장하지 못했습니다.\n" + ex.Message, "알림깜빡이");
                // The list is rebuilt because the blank rules were already removed, even though
                // saving failed.
                Rebuild(null);
                return false;
            }
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            // Nothing is asked after a save or cancel, or when the snapshot still equals the one
            // taken at construction.
            if (saved || settings.Snapshot() == original) return;
            MessageBoxResult ask = MessageBox.Show(window, "바꾼 설정을 저장할까요?", "알림깜빡이",
                MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            // Cancel keeps the window open, Yes keeps it open only if Save fails, and No closes it
            // without raising Saved.
            if (ask == MessageBoxResult.Cancel) e.Cancel = true;
            else if (ask == MessageBoxResult.Yes) { if (!Save()) e.Cancel = true; }
        }
    }
}
