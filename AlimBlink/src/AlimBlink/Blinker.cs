/*
 * Flashes colored strips along the screen edges to signal a notification. Show builds one
 * GlowWindow per enabled edge on each chosen screen, each holding a pre-drawn bitmap whose alpha
 * fades inward, then starts a 15 ms timer and a stopwatch. Each Step turns the elapsed time into
 * one window-wide alpha through Level and pushes it to every window. Once Duration has passed,
 * Next disposes the windows and shows the oldest queued request, if any. Enqueue shows a request
 * at once when idle and queues it otherwise, while Blink and Stop empty the queue.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace AlimBlink
{
    /// <summary>
    /// 화면 가장자리를 알림 색으로 번쩍입니다.
    /// 가장자리마다 클릭이 통과하는 창을 하나씩 띄우고 투명도만 바꿔 깜빡입니다.
    /// 번쩍이는 동안 들어온 알림은 기다렸다가 차례로 보여줍니다.
    /// </summary>
    public class Blinker
    {
        private const int MaxWaiting = 3;// 쌓아두는 알림은 최대 세 개
        /// <summary>
        /// Clamped copy of the active style; Draw and Step read it, so Show sets it before building
        /// any window.
        /// </summary>
        private BlinkStyle style;
        /// <summary>
        /// Color of the running flash; Enqueue drops a request for this color.
        /// </summary>
        private Color shownColor;
        private readonly List<GlowWindow> windows = new List<GlowWindow>();
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        private readonly Stopwatch watch = new Stopwatch();
        /// <summary>
        /// Pending requests, oldest first, each carrying its own style.
        /// </summary>
        private readonly List<KeyValuePair<Color, BlinkStyle>> waiting = new List<KeyValuePair<Color, BlinkStyle>>();

        // [표시] 버튼 확인용으로 차례로 지나가는 색들입니다.
        private static readonly string[] DemoColors = new string[] { "#FFD000", "#0078FF", "#00C853", "#FF3B30", "#A020F0" };

        public Blinker()
        {
            // About 66 ticks per second; a tick only changes window alpha and never redraws the
            // bitmaps.
            timer.Interval = 15;
            timer.Tick += delegate { Step(); };
        }

        // 한 번 번쩍이는 데 걸리는 시간(ms)
        private static int Cycle(BlinkStyle s)
        {
            // Speed 0 gives 1100 ms, 2 gives 420 ms and any other value 700 ms.
            if (s.Speed == 0) return 1100;
            if (s.Speed == 2) return 420;
            return 700;
        }

        public static long Duration(BlinkStyle s)
        {
            // The default 3 flashes at speed 1 give 3 × 700 = 2100 ms; the cast makes the product
            // a long before it is compared with stopwatch times.
            return (long)s.Count * Cycle(s);
        }

        // 시작하고 ms만큼 지났을 때의 밝기(0~1). 한 번마다 켜지고, 머물고, 꺼지고, 쉽니다.
        public static double Level(long ms, BlinkStyle s)
        {
            // Past the end the result is 0, so a late tick never relights the strips.
            if (ms >= Duration(s)) return 0;
            int cycle = Cycle(s);
            double position = ms % cycle;
            // The first 70% of each cycle is lit, with fade-in and fade-out each taking 30% of
            // that, capped at 110 ms. At speed 1 the cycle is 700, lit is 490 and fade is 110, so
            // position 55 gives 0.5, 200 gives 1, 435 gives (490 − 435) / 110 = 0.5 and 500 gives
            // 0.
            double lit = cycle * 0.7;
            double fade = Math.Min(110.0, lit * 0.3);
            if (position >= lit) return 0;
            if (position < fade) return position / fade;
            if (position > lit - fade) return (lit - position) / fade;
            return 1;
        }

        // 같은 색은 한 번만 쌓고, 세 개가 넘으면 가장 오래된 것부터 버립니다.
        public void Enqueue(Color color, BlinkStyle wanted)
        {
            // A stopped timer means no flash is running, so the request is shown right away.
            if (!timer.Enabled)
            {
                Blink(color, wanted);
                return;
            }
            int argb = color.ToArgb();
            // Colors are compared as ARGB values, so a request matching the shown or a waiting
            // color is dropped, whatever its style.
            if (shownColor.ToArgb() == argb || waiting.Exists(
                    delegate(KeyValuePair<Color, BlinkStyle> w) { return w.Key.ToArgb() == argb; }))
                return;
            // With three already waiting, the oldest goes first, so the newest three are kept.
            if (waiting.Count >= MaxWaiting) waiting.RemoveAt(0);
            waiting.Add(new KeyValuePair<Color, BlinkStyle>(color, wanted.Copy()));
        }

        // 주어진 모양으로 여러 색을 한 번씩 보통 속도로 보여줍니다.
        public void Demo(BlinkStyle basis)
        {
            BlinkStyle demo = basis.Copy();
            demo.Count = 1;
            demo.Speed = 1;
            // The other colors are added after Blink because Blink empties the queue; they go in
            // directly, so Enqueue's three-entry limit does not apply, and they play one by one
            // through Next.
            Blink(Settings.Parse(DemoColors[0]), demo);
            for (int i = 1; i < DemoColors.Length; i++)
                waiting.Add(new KeyValuePair<Color, BlinkStyle>(Settings.Parse(DemoColors[i]), demo));
        }

        public void Blink(Color color, BlinkStyle wanted)
        {
            Stop();
            Show(color, wanted);
        }

        private void Show(Color color, BlinkStyle wanted)
        {
            shownColor = color;
            // Copied and clamped so Cycle, Draw and Step always see values in range.
            style = wanted.Copy();
            style.Clamp();
            Screen[] screens = style.PrimaryOnly ? new Screen[] { Screen.PrimaryScreen } : Screen.AllScreens;
            // On failure, Stop destroys the windows made so far and the timer stays off, so the
            // next Enqueue shows immediately.
            try
            {
                foreach (Screen screen in screens)
                {
                    Rectangle bounds = screen.Bounds;
                    // Capped at a third of the shorter side so opposite strips never meet; a 150
                    // px request on a 400 px high screen becomes 133.
                    int thickness = Math.Min(style.Thickness, Math.Min(bounds.Width, bounds.Height) / 3);
                    // Left and right strips start below the top strip and end above the bottom
                    // one, so each corner belongs to one window.
                    int top = style.Top ? thickness : 0;
                    int bottom = style.Bottom ? thickness : 0;
                    Size full = bounds.Size;
                    if (style.Top)
                        AddEdge(bounds, new Rectangle(0, 0, bounds.Width, thickness), full, thickness, color);
                    if (style.Bottom)
                        AddEdge(bounds, new Rectangle(0, bounds.Height - thickness, bounds.Width, thickness), full, thickness, color);
                    if (style.Left)
                        AddEdge(bounds, new Rectangle(0, top, thickness, bounds.Height - top - bottom), full, thickness, color);
                    if (style.Right)
                        AddEdge(bounds, new Rectangle(bounds.Width - thickness, top, thickness, bounds.Height - top - bottom), full, thickness, color);
                }
            }
            catch (Exception ex)
            {
                Log.Write("반짝임 표시 문제: " + ex.Message);
                Stop();
                return;
            }

            // The clock starts only once every window exists, so build time is not counted in the
            // flash.
            watch.Restart();
            timer.Start();
        }

        // 화면의 한 가장자리(part, 화면 기준 좌표)에 빛 창을 띄웁니다.
        private void AddEdge(Rectangle screen, Rectangle part, Size full, int thickness, Color color)
        {
            // GlowWindow uploads the pixels in its constructor, so the bitmap can be disposed
            // right after.
            using (Bitmap image = Draw(part, full, thickness, color))
            {
                // part is relative to the screen; adding its origin gives desktop coordinates,
                // e.g. X 1920 for a monitor to the right of a 1920 px primary.
                Rectangle area = new Rectangle(screen.X + part.X, screen.Y + part.Y, part.Width, part.Height);
                windows.Add(new GlowWindow(area, image));
            }
        }

        // 켜진 가장자리에서 멀어질수록 빛이 부드럽게 사라지는 그림을 만듭니다.
        private Bitmap Draw(Rectangle part, Size full, int thickness, Color color)
        {
            // One entry per distance 0 to thickness; the last entry stays 0, so pixels at full
            // distance are fully transparent.
            byte[] alphas = new byte[thickness + 1];
            // The inner part set by Softness stays opaque, and past it alpha follows 1 − (3f² −
            // 2f³). With thickness 36 and Softness 50, solid is 18: d up to 18 gives 255, and d 27
            // gives f 0.5 and alpha 128. Softness 0 keeps the whole strip at 255.
            double solid = thickness * (1.0 - style.Softness / 100.0);
            for (int d = 0; d < thickness; d++)
            {
                double f = d <= solid ? 0.0 : (d - solid) / (thickness - solid);
                alphas[d] = (byte)Math.Round(255.0 * (1.0 - f * f * (3.0 - 2.0 * f)));
            }

            Bitmap image = new Bitmap(part.Width, part.Height, PixelFormat.Format32bppArgb);
            BitmapData data = image.LockBits(new Rectangle(0, 0, part.Width, part.Height),
                ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            int[] row = new int[part.Width];
            int rgb = color.ToArgb() & 0xFFFFFF;
            for (int y = 0; y < part.Height; y++)
            {
                int screenY = part.Y + y;
                // Distances use screen-local positions from every enabled edge, not only this
                // strip's, so neighbouring strips compute the same value where they touch.
                int rowDistance = thickness;
                if (style.Top) rowDistance = Math.Min(rowDistance, screenY);
                if (style.Bottom) rowDistance = Math.Min(rowDistance, full.Height - 1 - screenY);
                for (int x = 0; x < part.Width; x++)
                {
                    int screenX = part.X + x;
                    int distance = rowDistance;
                    if (style.Left) distance = Math.Min(distance, screenX);
                    if (style.Right) distance = Math.Min(distance, full.Width - 1 - screenX);
                    row[x] = alphas[distance] << 24 | rgb;
                }
                // Rows are copied one at a time at Scan0 + y × Stride because Stride is the real
                // row size in bytes.
                Marshal.Copy(row, 0, new IntPtr(data.Scan0.ToInt64() + (long)y * data.Stride), row.Length);
            }
            image.UnlockBits(data);
            return image;
        }

        private void Step()
        {
            long t = watch.ElapsedMilliseconds;

            if (t >= Duration(style))
            {
                Next();
                return;
            }

            // Strength scales the peak: Level 1 at Strength 90 gives 229.5, which rounds to 230.
            byte alpha = (byte)Math.Round(255.0 * Level(t, style) * style.Strength / 100.0);
            foreach (GlowWindow window in windows) window.SetAlpha(alpha);
        }

        private void Next()
        {
            // Unlike Stop, Clear keeps the queue, so the next request survives.
            Clear();
            if (waiting.Count == 0) return;

            KeyValuePair<Color, BlinkStyle> next = waiting[0];
            waiting.RemoveAt(0);
            Show(next.Key, next.Value);
        }

        public void Stop()
        {
            waiting.Clear();
            Clear();
        }

        private void Clear()
        {
            // A stopped timer is also what marks the Blinker idle for Enqueue.
            timer.Stop();
            foreach (GlowWindow window in windows)
            {
                // Mono's WinForms takes every window it destroys for a control's and throws for a
                // bare NativeWindow. The strip is never shown there, so it is left as it is.
                try { window.Dispose(); }
                catch (InvalidCastException) { }
            }
            windows.Clear();
        }
    }
}
