using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace AlimBlink.Tests
{
    public class BlinkerTests
    {
        /// <summary>
        /// Compared by ToArgb because Color equality also compares whether a colour is named, so
        /// Color.Red and an equal FromArgb value would differ.
        /// </summary>
        static int Shown(Blinker blinker) { return ((Color)Scratch.Field(blinker, "shownColor")).ToArgb(); }

        static Color[] Waiting(Blinker blinker)
        {
            // The queue holds colour and style pairs; only the colours are compared.
            return ((List<KeyValuePair<Color, BlinkStyle>>)Scratch.Field(blinker, "waiting")).Select(w => w.Key).ToArray();
        }

        [Fact]
        public void NotificationBlinksTheScreenEdges()
        {
            Scratch.Reset();
            Blinker blinker = new Blinker();
            BlinkStyle style = new BlinkStyle { Count = 1, Speed = 2, Thickness = 40, Bottom = false, Right = false, PrimaryOnly = true };
            Rectangle screen = Screen.PrimaryScreen.Bounds;

            string shown = NativeStderr.Capture(() => blinker.Blink(Color.Red, style));
            // Each placement line becomes a rectangle, in the order the windows were placed.
            Rectangle[] placed = Regex.Matches(shown, @"at (-?\d+),(-?\d+) size (\d+)x(\d+)").Cast<Match>()
                .Select(m => new Rectangle(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value), int.Parse(m.Groups[4].Value)))
                .ToArray();
            // With Bottom and Right off only two bars appear: the top spans the full width at 40
            // pixels, and the left starts 40 lower and is 40 shorter, so the two never overlap.
            Assert.Equal(new[] { new Rectangle(screen.X, screen.Y, screen.Width, 40), new Rectangle(screen.X, screen.Y + 40, 40, screen.Height - 40) }, placed);

            // Red is still showing, so Blue waits and shownColor stays Red until the current blink
            // ends.
            blinker.Enqueue(Color.Blue, style);
            Assert.Equal(Color.Red.ToArgb(), Shown(blinker));
            string blinked = NativeStderr.Capture(() =>
            {
                Stopwatch watch = Stopwatch.StartNew();
                // Pumping messages lets the blinker's timer run; the 5 second bound keeps a stuck
                // queue from hanging the test.
                while (Shown(blinker) != Color.Blue.ToArgb() && watch.ElapsedMilliseconds < 5000)
                {
                    Application.DoEvents();
                    Thread.Sleep(5);
                }
            });
            Assert.Equal(Color.Blue.ToArgb(), Shown(blinker));
            int[] alphas = Regex.Matches(blinked, @"alpha (\d+)").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToArray();
            // The queued blink faded up to a highest alpha of 230 and, below, placed exactly two
            // windows again.
            Assert.Equal(230, alphas.Max());
            Assert.Equal(2, Regex.Matches(blinked, @" at ").Count);
            NativeStderr.Capture(blinker.Stop);
        }

        [Fact]
        public void LevelRisesHoldsAndFallsOnceACycle()
        {
            BlinkStyle normal = new BlinkStyle();
            // For the default style the level rises from 0 to 1 over the first 110 ms, holds
            // through 380, falls to 0 by 490, stays dark at 650 and is rising again by 755;
            // rounding to 9 places absorbs floating-point error.
            Assert.Equal(new[] { 0, 0.5, 1, 1, 0.5, 0, 0, 0.5 }, new long[] { 0, 55, 110, 380, 435, 490, 650, 755 }.Select(ms => Math.Round(Blinker.Level(ms, normal), 9)));
            // At exactly Duration the level is 0, so a blink ends dark.
            Assert.Equal(0, Blinker.Level(Blinker.Duration(normal), normal));
            // Higher Speed gives shorter blinks: 3300, 2100 and 1260 ms for speeds 0, 1 and 2.
            Assert.Equal(new long[] { 3300, 2100, 1260 }, new[] { 0, 1, 2 }.Select(speed => Blinker.Duration(new BlinkStyle { Speed = speed })));
        }

        [Fact]
        public void QueueKeepsThreeNewColoursAndStopEmptiesIt()
        {
            Scratch.Reset();
            Blinker blinker = new Blinker();
            BlinkStyle style = new BlinkStyle();
            NativeStderr.Capture(() =>
            {
                blinker.Blink(Color.Red, style);
                foreach (Color color in new[] { Color.Red, Color.Blue, Color.Blue, Color.Green, Color.Yellow, Color.White })
                    blinker.Enqueue(color, style);
                // Six enqueues leave only the last three colours, so older entries are dropped
                // once three are waiting.
                Assert.Equal(new[] { Color.Green, Color.Yellow, Color.White }, Waiting(blinker));
                blinker.Stop();
            });
            // Stop empties the queue as well as ending the blink.
            Assert.Empty(Waiting(blinker));
        }
    }
}
