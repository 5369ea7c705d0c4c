/*
 * Two Win32 helpers. GlowWindow wraps a borderless layered popup that passes clicks through and
 * takes no focus: its constructor uploads a per-pixel-alpha bitmap once and shows it invisible,
 * and SetAlpha afterwards changes only the window-wide opacity. PopupWatcher enumerates top-level
 * windows on each Check and remembers which known notification windows it found last time. It
 * reports apps whose newly appeared window matches a class name, executable name, extended style
 * and DPI-adjusted size. The first Check only records a baseline.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace AlimBlink
{
    /// <summary>
    /// 클릭이 통과하고 포커스를 가져가지 않는 맨 위의 겹쳐 쓰기 창입니다.
    /// 그림 안의 투명도를 그대로 쓰고, 깜빡일 때는 창 전체의 투명도만 바꿉니다.
    /// </summary>
    internal class GlowWindow : NativeWindow, IDisposable
    {
        private struct POINT
        {
            public int X;
            public int Y;
            public POINT(int x, int y) { X = x; Y = y; }
        }

        private struct SIZE
        {
            public int W;
            public int H;
            public SIZE(int w, int h) { W = w; H = h; }
        }

        /// <summary>
        /// Pack 1 keeps the four bytes contiguous, matching the native BLENDFUNCTION layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct BLEND
        {
            public byte Op;     // AC_SRC_OVER
            public byte Flags;
            public byte Alpha;  // 창 전체의 투명도
            public byte Format; // AC_SRC_ALPHA: 색 안의 투명도도 사용
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UpdateLayeredWindow(IntPtr h, IntPtr screen, ref POINT pos,
            ref SIZE size, IntPtr src, ref POINT srcPos, int key, ref BLEND blend, int flags);

        /// <summary>
        /// The same function, declared with pointer parameters so SetAlpha can pass null position,
        /// size and source and change only the blend.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "UpdateLayeredWindow", SetLastError = true)]
        private static extern bool UpdateLayeredAlpha(IntPtr h, IntPtr screen, IntPtr pos,
            IntPtr size, IntPtr src, IntPtr srcPos, int key, ref BLEND blend, int flags);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr h, int cmd);

        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr h);
        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr h, IntPtr dc);
        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [DllImport("gdi32.dll")]
        private static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr obj);
        [DllImport("gdi32.dll")]
        private static extern bool DeleteDC(IntPtr dc);

        public GlowWindow(Rectangle area, Bitmap image)
        {
            // The handle is created directly with these styles, so no Form is involved.
            CreateParams p = new CreateParams();
            p.Style = unchecked((int)0x80000000);    // WS_POPUP
            p.ExStyle = 0x08000000 | 0x80000 | 0x80 | 0x20 | 0x8; // NoActivate, Layered, ToolWindow, Transparent, TopMost
            p.X = area.X;
            p.Y = area.Y;
            p.Width = area.Width;
            p.Height = area.Height;
            p.Caption = "";
            CreateHandle(p);

            // The bitmap is selected into a memory DC compatible with the screen so
            // UpdateLayeredWindow can copy it into the window; the finally block restores the old
            // object and frees the bitmap, the memory DC and the screen DC even if the call
            // throws.
            IntPtr screen = GetDC(IntPtr.Zero);
            IntPtr mem = CreateCompatibleDC(screen);
            IntPtr bits = image.GetHbitmap(Color.FromArgb(0)); // 색 안의 투명도(알파) 유지
            IntPtr old = SelectObject(mem, bits);
            try
            {
                POINT pos = new POINT(area.X, area.Y);
                SIZE size = new SIZE(area.Width, area.Height);
                POINT origin = new POINT(0, 0);
                BLEND blend = new BLEND();
                blend.Op = 0;          // AC_SRC_OVER
                blend.Flags = 0;
                blend.Alpha = 0;       // 시작은 보이지 않음
                blend.Format = 1;      // AC_SRC_ALPHA

                UpdateLayeredWindow(Handle, screen, ref pos, ref size, mem, ref origin,
                    0, ref blend, 2);  // ULW_ALPHA
            }
            finally
            {
                SelectObject(mem, old);
                DeleteObject(bits);
                DeleteDC(mem);
                ReleaseDC(IntPtr.Zero, screen);
            }
            // Shown only after its content is set, and without activation, so focus stays where it
            // was.
            ShowWindow(Handle, 4);     // SW_SHOWNOACTIVATE
        }

        /// <summary>
        /// Called on each timer tick; the uploaded pixels stay as they are and only the overall
        /// alpha changes.
        /// </summary>
        public void SetAlpha(byte alpha)
        {
            BLEND blend = new BLEND();
            blend.Op = 0;
            blend.Flags = 0;
            blend.Alpha = alpha;
            blend.Format = 1;
            UpdateLayeredAlpha(Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                IntPtr.Zero, 0, ref blend, 2);
        }

        public void Dispose()
        {
            // Guarded so a repeated Dispose does nothing.
            if (Handle != IntPtr.Zero) DestroyHandle();
        }
    }

    /// <summary>
    /// 새로 나타난 특정 앱의 알림 창을 찾습니다.
    /// 카카오톡은 `EVA_Window_Dblclk` 창만, Teams는 `TeamsWebView` 창만 대상으로 삼습니다.
    /// </summary>
    internal class PopupWatcher
    {
        // 알림창을 알아보는 기준
        private class Shape
        {
            /// <summary>
            /// App is the name reported to callers, Label the short name used in log lines, Process
            /// the executable name without extension, and Window the class name. Style holds
            /// extended-style bits that must all be set, and the heights are the allowed range in
            /// 96-DPI pixels.
            /// </summary>
            public string App;
            public string Label;
            public string Process;
            public string Window;
            public int Style;
            public int MinHeight;
            public int MaxHeight;
        }

        private delegate bool EnumProc(IntPtr h, IntPtr l);

        /// <summary>
        /// Looked up by class name; the first entry whose Window matches is used.
        /// </summary>
        private static readonly Shape[] Shapes = new Shape[]
        {
            // WS_EX_LAYERED | WS_EX_TOOLWINDOW | WS_EX_TOPMOST
            new Shape {
                App = "카카오톡", Label = "카톡", Process = "KakaoTalk", Window = "EVA_Window_Dblclk",
                Style = Layered | TopTool, MinHeight = 0, MaxHeight = 320 },
            // WS_EX_TOPMOST | WS_EX_TOOLWINDOW
            new Shape {
                App = "Microsoft Teams", Label = "팀즈", Process = "ms-teams", Window = "TeamsWebView",
                Style = TopTool, MinHeight = 60, MaxHeight = 400 },
        };

        /// <summary>
        /// These are constants, so Shapes can use them even though they are declared after it.
        /// </summary>
        private const int TopTool = 0x00000088;   // WS_EX_TOPMOST | WS_EX_TOOLWINDOW
        private const int Layered = 0x00080000;   // WS_EX_LAYERED

        /// <summary>
        /// One buffer reused for every GetClassName call; its capacity limits class names to 255
        /// characters plus the terminator.
        /// </summary>
        private readonly StringBuilder className = new StringBuilder(256);
        /// <summary>
        /// Null until the first Check finishes, then replaced on each call by the matches found
        /// that time, so a window that disappears stops counting as seen.
        /// </summary>
        private HashSet<IntPtr> seen; // 모니터링이 시작되면 확인된 창은 알림으로 다루지 않습니다.

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumProc cb, IntPtr l);
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr h, StringBuilder s, int n);

        private struct RECT
        {
            public int L, T, R, B;
        }
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr h, out RECT r);
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr h);
        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern int GetWindowLong(IntPtr h, int index);

        [DllImport("kernel32.dll")]
        private static extern IntPtr OpenProcess(int access, bool inherit, uint pid);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder path, ref int size);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        // 창 이름만으로는 다른 프로그램의 창과 구분되지 않을 수 있습니다. 실행 파일 이름으로 확인합니다.
        private static bool IsProcess(uint pid, string name)
        {
            // If OpenProcess or the path query fails, control falls through to the Process lookup;
            // any exception, such as the process having exited, gives false.
            try
            {
                IntPtr h = OpenProcess(0x1000, false, pid); // PROCESS_QUERY_LIMITED_INFORMATION
                if (h != IntPtr.Zero)
                {
                    try
                    {
                        StringBuilder path = new StringBuilder(1024);
                        int size = path.Capacity;
                        // size is passed and returned in characters; the file name is compared
                        // without extension and ignoring case, so a path ending in KakaoTalk.exe
                        // matches KakaoTalk.
                        if (QueryFullProcessImageName(h, 0, path, ref size))
                            return String.Equals(Path.GetFileNameWithoutExtension(path.ToString()), name,
                                StringComparison.OrdinalIgnoreCase);
                    }
                    finally { CloseHandle(h); }
                }
                // 실행 파일 경로를 읽을 권한이 없으면 기존 방식으로 다시 확인합니다.
                using (Process p = Process.GetProcessById((int)pid))
                    return String.Equals(p.ProcessName, name, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        // 새로 나타난 알림창의 앱 이름(없으면 빈 목록)
        public List<string> Check()
        {
            // Matches go into a new set that becomes seen at the end, so a window counts as new
            // only in the first Check that finds it.
            HashSet<IntPtr> now = new HashSet<IntPtr>();
            List<string> popups = new List<string>();
            // A matching window that is already in the foreground is not reported, yet it still
            // counts as seen.
            IntPtr front = GetForegroundWindow();
            EnumWindows(delegate(IntPtr h, IntPtr l)
            {
                // Returning true keeps EnumWindows going; every rejection does so.
                if (!IsWindowVisible(h)) return true;
                GetClassName(h, className, className.Capacity);

                string window = className.ToString();
                Shape shape = Array.Find(Shapes, delegate(Shape s) { return s.Window == window; });
                if (shape == null) return true;

                // Added before the newness tests so every visible match, reported or not, counts
                // as seen on the next call.
                now.Add(h);

                // 보이는 창이 아니라 새로 나타날 때만 잡습니다.
                if (seen == null || seen.Contains(h) || h == front) return true;

                uint pid;
                GetWindowThreadProcessId(h, out pid);
                if (!IsProcess(pid, shape.Process)) return true;

                RECT rect;
                GetWindowRect(h, out rect);

                // 기본 화면 기준 크기 확인을 위해 100%로 환산합니다.
                double scale = 1;
                try
                {
                    uint dpi = GetDpiForWindow(h);
                    if (dpi > 0) scale = dpi / 96.0;
                }
                catch (System.EntryPointNotFoundException) { }    // Windows 8
                int width = (int)((rect.R - rect.L) / scale);
                int height = (int)((rect.B - rect.T) / scale);

                int style = GetWindowLong(h, -20);                // GWL_EXSTYLE
                // Every bit of shape.Style must be present, and extra bits are allowed. Width must
                // be 250 to 520 for both shapes, and height uses the shape's own range, 0 to 320
                // for KakaoTalk.
                bool looksLikePopup =
                    (style & shape.Style) == shape.Style &&
                    width >= 250 && width <= 520 &&
                    height >= shape.MinHeight && height <= shape.MaxHeight;

                // Every new window from the right process is logged with its size and style,
                // whether it passes or not.
                Log.Write(shape.Label + " 새 창: " + window + " " + width + "x" + height +
                    " 속성=" + style.ToString("X8") + " 알림창판정=" + looksLikePopup);

                // Each app is listed once per call, even if several of its windows appear.
                if (looksLikePopup && !popups.Contains(shape.App)) popups.Add(shape.App);
                return true;
            }, IntPtr.Zero);
            seen = now;
            return popups;
        }
    }
}
