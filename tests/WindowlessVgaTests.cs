/*
 * Tests WindowlessVga by opening a 200x100 output on monitor 1, pumping Windows Forms messages and
 * reading single pixels back from the screen with CopyFromScreen. xunit builds a new instance of
 * the class for each test, so every test gets its own output. The opened flag is the only state
 * the helpers share: Open sets it, and Dispose calls FinalizeOutput only while it is still true.
 * Tests that finalize the output themselves reset it, so FinalizeOutput runs once per opened
 * output.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Welvanix.DisplayLink.Interfaces.GraphicsOutput;
using Xunit;

// Windows Forms is single-threaded: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Welvanix.DisplayLink.GraphicsOutputs.CroppedVga.Tests
{
    // Run on the X server of stubs/two-monitors: monitor 1 lies at (1024, 0).
    public class WindowlessVgaTests : IDisposable
    {
        private readonly WindowlessVga output = new WindowlessVga();
        private bool opened;

        private Panel Open(Point position, bool overlay = false)
        {
            // The pitch of 800 is 200 pixels times four bytes. The overload with the flag is used
            // only when an overlay is wanted.
            opened = overlay
                ? output.InitializeOutput(200, 100, 800, OutputColor.FullColor, position, 1, true)
                : output.InitializeOutput(200, 100, 800, OutputColor.FullColor, position, 1);
            Assert.True(opened);
            // The pause lets the forms appear before the handle is looked up; the cast assumes
            // that handle belongs to a Panel.
            Pump(300);
            return (Panel)Control.FromHandle(output.GetHandle());
        }

        public void Dispose()
        {
            if (opened)
            {
                output.FinalizeOutput();
            }
            Pump(100);
        }

        /// <summary>
        /// Sleeps in 10 ms steps between DoEvents, so the windows keep painting while the test
        /// waits.
        /// </summary>
        private static void Pump(int milliseconds)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        // What the screen shows at a point of the panel, read back after the messages are pumped.
        private static Color Shown(Panel panel, int x, int y)
        {
            // The pause lets pending paints land before the pixel is read; panel coordinates are
            // turned into screen coordinates first.
            Pump(100);
            Point screen = panel.PointToScreen(new Point(x, y));
            using (Bitmap pixel = new Bitmap(1, 1))
            using (Graphics graphics = Graphics.FromImage(pixel))
            {
                graphics.CopyFromScreen(screen, Point.Empty, new Size(1, 1));
                return pixel.GetPixel(0, 0);
            }
        }

        private static void AssertShown(Color expected, Color shown)
        {
            // Alpha is ignored and each channel may differ by 2, so an expected (128, 0, 0)
            // accepts reds from 126 to 130.
            Assert.True(Math.Abs(expected.R - shown.R) <= 2 && Math.Abs(expected.G - shown.G) <= 2 && Math.Abs(expected.B - shown.B) <= 2,
                "expected " + expected + ", shown " + shown);
        }

        /// <summary>
        /// For x 100 the form lands at 1024 + 100 - 5 = 1119, and y 50 gives 45. For x 0 the form
        /// stays at the monitor's edge, 1024, and the panel sits at Left 0 instead.
        /// </summary>
        [Theory]
        [InlineData(100, 1024 + 100 - 5)]
        [InlineData(0, 1024)]
        public void OpensOnTheMonitorPushedUpAndLeftByThePadding(int x, int formX)
        {
            Panel panel = Open(new Point(x, 50));

            Assert.Equal(new Point(formX, 45), panel.FindForm().Location);
            // Elsewhere the panel keeps the designer's place (which Mono's font scaling moves).
            Assert.Equal(x == 0, panel.Left == 0);
        }

        [Fact]
        public void RefusesAMonitorTheMachineDoesNotHave()
        {
            string shownBox = null;
            // InitializeOutput blocks in a modal box. The timer still ticks on the UI thread and
            // closes the first open form that is not a CropForm, recording its type name.
            using (System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 200 })
            {
                closer.Tick += delegate
                {
                    Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is CropForm));
                    if (box != null)
                    {
                        shownBox = box.GetType().Name;
                        box.Close();
                    }
                };
                closer.Start();

                // Screen.AllScreens.Length is one past the last monitor index. Since opened stays
                // false, Dispose skips FinalizeOutput.
                Assert.False(output.InitializeOutput(200, 100, 800, OutputColor.FullColor, new Point(100, 50), Screen.AllScreens.Length));
            }
            Assert.NotNull(shownBox);
        }

        [Fact]
        public void ShowsWhatIsDrawnThroughItsGraphicsAndClearsToBlack()
        {
            Panel panel = Open(new Point(100, 50));

            // The red square covers the left half of the 200x100 panel, so (10, 10) is red and
            // (150, 50) is still black.
            output.GetGraphics().FillRectangle(Brushes.Red, 0, 0, 100, 100);
            Assert.True(output.DisplayBitmap(1f));
            AssertShown(Color.Red, Shown(panel, 10, 10));
            AssertShown(Color.Black, Shown(panel, 150, 50));

            Assert.True(output.ClearDisplay());
            AssertShown(Color.Black, Shown(panel, 10, 10));
        }

        [Fact]
        public void ShowsACallersBitmapForOneFrameOnly()
        {
            Panel panel = Open(new Point(100, 50));
            // This red is drawn but not yet displayed. The later DisplayBitmap(1f) shows it,
            // proving the caller's bitmap did not replace the output's own drawing.
            output.GetGraphics().Clear(Color.Red);

            using (Bitmap bitmap = new Bitmap(200, 100))
            {
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.Lime);
                }
                // The bitmap is disposed right after this call, so the output must not need it
                // afterwards.
                Assert.True(output.DisplayBitmap(bitmap, 1f));
            }
            AssertShown(Color.Lime, Shown(panel, 10, 10));

            output.DisplayBitmap(1f);
            AssertShown(Color.Red, Shown(panel, 10, 10));
        }

        [Fact]
        public void ShowsTheOverlayAndABitmapScaledToThePanel()
        {
            Panel panel = Open(new Point(100, 50), true);

            output.GetOverlayGraphics().FillRectangle(new SolidBrush(Color.FromArgb(128, Color.Red)), 0, 0, 100, 100);
            Assert.True(output.DisplayOverlayBitmap(1f));
            // Half-transparent red over the overlay window's black.
            AssertShown(Color.FromArgb(128, 0, 0), Shown(panel, 10, 10));
            AssertShown(Color.Black, Shown(panel, 150, 50));

            // The 20x10 bitmap is blue on its left half and lime on its right. Scaled to 200x100,
            // panel x 50 maps to bitmap x 5 (blue) and panel x 150 maps to bitmap x 15 (lime).
            using (Bitmap bitmap = new Bitmap(20, 10))
            {
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.Blue);
                    graphics.FillRectangle(Brushes.Lime, 10, 0, 10, 10);
                }
                Assert.True(output.DisplayOverlayBitmap(bitmap, 1f));
            }
            AssertShown(Color.Blue, Shown(panel, 50, 50));
            AssertShown(Color.Lime, Shown(panel, 150, 50));

            output.FinalizeOutput();
            // FinalizeOutput has already run, so clearing the flag keeps Dispose from running it
            // again.
            opened = false;
            Assert.Empty(Application.OpenForms.OfType<CropForm>());

            // A later output without the overlay leaves the freed overlay alone.
            Open(new Point(100, 50));
            output.FinalizeOutput();
            opened = false;
        }

        [Fact]
        public void ClosesOnlyWhenFinalized()
        {
            Form form = Open(new Point(100, 50)).FindForm();

            // Closing the form does not close it: it stays visible until FinalizeOutput disposes
            // it.
            form.Close();
            Pump(100);
            Assert.True(form.Visible);

            output.FinalizeOutput();
            opened = false;
            Pump(100);
            Assert.True(form.IsDisposed);
        }
    }
}
