/*
 * Shows frames in a borderless CropForm placed on a chosen monitor, drawing through an off-screen
 * GDI memory DC whose bitmap is 32bpp premultiplied ARGB. Callers run InitializeOutput, draw into
 * the Graphics from GetGraphics, then call DisplayBitmap, which hands the memory DC to the form.
 * An optional overlay form has its own memory DC and bitmap, built only by the seven-argument
 * overload and tracked by _isOverlay. FinalizeOutput blanks both forms, frees the GDI handles,
 * then closes the forms.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Welvanix.DisplayLink.Interfaces.GraphicsOutput;

namespace Welvanix.DisplayLink.GraphicsOutputs.CroppedVga
{
    [ModuleName("Cropped VGA")]
    public class WindowlessVga : IGraphicsOutputWithOverlay, IGraphicsOutput
    {
        /// <summary>
        /// Pixel offset subtracted from the form's screen position, so the form sits 5 pixels up
        /// and, unless X is zero, 5 pixels left of the requested point.
        /// </summary>
        private const int Padding = 5;

        public int Width { get; set; }

        public int Height { get; set; }

        public double Pitch { get; set; }

        public OutputColor OutputColor { get; set; }

        public int DisplayMonitor { get; set; }

        public Point DisplayPosition { get; set; }

        /// <summary>
        /// Builds a new one-entry dictionary on every read, so changes a caller makes to it are not
        /// kept.
        /// </summary>
        public static Dictionary<string, OutputColor> SupportedOutputColors
        {
            get
            {
                return new Dictionary<string, OutputColor> { { "Full Color", OutputColor.FullColor } };
            }
        }

        /// <summary>
        /// Always true, so callers may pass any position to InitializeOutput.
        /// </summary>
        public static bool CanBePositioned
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Always null.
        /// </summary>
        public static string DuplicationRestriction
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Main output window; null before initialization and after FinalizeOutput, which makes
        /// DisplayBitmap return false.
        /// </summary>
        private CropForm cropForm;
        /// <summary>
        /// GDI bitmap made from memBmp by GetHbitmap and kept selected into hMemdc, so drawing
        /// through memDC lands in this bitmap.
        /// </summary>
        private IntPtr hMemBmp;
        private IntPtr hMemBmpOverlay;
        private IntPtr hMemdc;
        private IntPtr hMemdcOverlay;
        /// <summary>
        /// Managed bitmap sized to the panel; the source from which hMemBmp is created.
        /// </summary>
        private Bitmap memBmp;
        private Bitmap memBmpOverlay;
        private Graphics memDC;
        private Graphics memDCOverlay;
        private CropForm overlayCropForm;

        /// <summary>
        /// Returns false, after a message box, unless there are at least two screens and
        /// outputDevice is below the screen count.
        /// </summary>
        public bool InitializeOutput(int width, int height, double pitch, OutputColor outputColor, Point position, int outputDevice)
        {
            // Save screen dimensions
            Width = width;
            Height = height;
            Pitch = pitch;
            OutputColor = outputColor;

            // Create a frame with dimensions cropped by Padding
            cropForm = new CropForm(width, height, false);

            // Find which screen to place the output on
            var screens = Screen.AllScreens;

            // A single screen fails this check even when outputDevice is 0.
            if(screens.Length > 1 && outputDevice < screens.Length)
            {
                var device = screens[outputDevice];

                // Be careful not to position a negative location
                if (position.X == 0)
                {
                    // X is zero here, so no left padding is applied; for a screen at (1920,0) and
                    // position (0,50) the form goes to (1920,45).
                    cropForm.Location = new Point(
                    device.Bounds.X + position.X,
                    device.Bounds.Y + position.Y - Padding);

                    // Pins the panel to the form's left edge, matching the unpadded X above.
                    cropForm.Panel1.Left = 0;
                }
                else
                {
                    // For a screen at (1920,0) and position (100,50) the form goes to (2015,45).
                    cropForm.Location = new Point(
                    device.Bounds.X + position.X - Padding,
                    device.Bounds.Y + position.Y - Padding);
                }
            }
            else
            {
                MessageBox.Show("No output device detected. Please check your cabling and restart DisplayLink Plus.");
                return false;
            }

            // Sized from the panel rather than width and height, so the off-screen surface matches
            // what the form shows.
            memBmp = new Bitmap(
                cropForm.Panel1.Width,
                cropForm.Panel1.Height,
                System.Drawing.Imaging.PixelFormat.Format32bppPArgb);

            // The panel's DC is only a template for a compatible memory DC; it is released once
            // that DC exists.
            Graphics canvas = cropForm.Panel1.CreateGraphics();
            IntPtr hDC = canvas.GetHdc();
            hMemdc = GDIGraphicsMethods.CreateCompatibleDC(hDC);

            // The HBITMAP must stay selected into hMemdc for as long as memDC is used, and is
            // deleted in FinalizeOutput.
            hMemBmp = memBmp.GetHbitmap();
            GDIGraphicsMethods.SelectObject(hMemdc, hMemBmp);
            memDC = Graphics.FromHdc(hMemdc);

            // GetHdc must be matched by ReleaseHdc before the Graphics is disposed.
            canvas.ReleaseHdc(hDC);
            canvas.Dispose();

            cropForm.Show();

            return true;
        }

        public Graphics GetGraphics()
        {
            return memDC;
        }

        /// <summary>
        /// Returns the managed bitmap, not the GDI bitmap that memDC draws into.
        /// </summary>
        public Bitmap GetBitmap()
        {
            return memBmp;
        }

        public bool ActiveDisplayFromBitmap() { return false; }

        public IntPtr GetHandle()
        {
            return cropForm.Panel1.Handle;
        }

        public object GetAllocator()
        {
            return null;
        }

        /// <summary>
        /// redNormValue is not read; the form receives whatever is currently in hMemdc.
        /// </summary>
        public bool DisplayBitmap(float redNormValue)
        {
            if (cropForm != null)
            {
                cropForm.SetImage(hMemdc);
                return true;
            }
            return false;
        }

        public bool DisplayBitmap(Bitmap bitmap, float redNormValue)
        {
            if (cropForm != null)
            {
                // Each call makes a temporary GDI bitmap from the caller's bitmap and briefly
                // swaps it into hMemdc in place of hMemBmp.
                IntPtr hBitmap = bitmap.GetHbitmap();
                IntPtr oldBitmap = GDIGraphicsMethods.SelectObject(hMemdc, hBitmap);
                cropForm.SetImage(hMemdc);

                // Putting hMemBmp back keeps later memDC drawing on the main bitmap and frees the
                // temporary bitmap so it can be deleted.
                GDIGraphicsMethods.SelectObject(hMemdc, oldBitmap);
                GDIGraphicsMethods.DeleteObject(hBitmap);

                return true;
            }
            return false;
        }

        public void FinalizeOutput()
        {
            // Both forms are cleared and shown empty before any handle is freed, since clearing
            // needs the DCs and forms still alive.
            if (_isOverlay)
            {
                ClearOverlayDisplay();
            }
            ClearDisplay();

            if (_isOverlay)
            {
                // The DC goes first: a bitmap still selected into a DC cannot be deleted.
                GDIGraphicsMethods.DeleteDC(hMemdcOverlay);
                GDIGraphicsMethods.DeleteObject(hMemBmpOverlay);
                memBmpOverlay.Dispose();
                memDCOverlay.Dispose();

                overlayCropForm.CallingClosed = true;
                overlayCropForm.Close();
                overlayCropForm = null;
                _isOverlay = false;
            }

            GDIGraphicsMethods.DeleteDC(hMemdc);
            GDIGraphicsMethods.DeleteObject(hMemBmp);
            memBmp.Dispose();
            memDC.Dispose();

            if (cropForm != null)
            {
                cropForm.CallingClosed = true;
                cropForm.Close();
                cropForm = null;
            }
        }

        public string Authenticate(string hostAuth)
        {
            return string.Empty;
        }

        /// <summary>
        /// Fills the memory DC with black and pushes it to the form; returns false if the form is
        /// gone.
        /// </summary>
        public bool ClearDisplay()
        {
            memDC.Clear(Color.Black);
            return DisplayBitmap(1.0f);
        }

        public bool ClearOverlayDisplay()
        {
            // Transparent rather than black, so the main output shows through the overlay form.
            memDCOverlay.Clear(Color.Transparent);
            return DisplayOverlayBitmap(1.0f);
        }

        public Graphics GetOverlayGraphics()
        {
            return memDCOverlay;
        }

        public bool DisplayOverlayBitmap(float redNormValue)
        {
            if (overlayCropForm != null)
            {
                overlayCropForm.SetImageOverlay(hMemdcOverlay);
                return true;
            }
            return false;
        }

        public bool DisplayOverlayBitmap(Bitmap bitmap, float redNormValue)
        {
            if (overlayCropForm != null)
            {
                // Unlike the main path, the managed bitmap goes straight to the form without a
                // memory DC.
                overlayCropForm.SetImageOverlay(bitmap);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only the overlay overload sets this, and FinalizeOutput clears it, which keeps
        /// FinalizeOutput away from overlay handles that were never created or are already freed.
        /// </summary>
        private bool _isOverlay = false;
        /// <summary>
        /// Repeats the main-path setup of the six-argument overload, then, when enableOverlay is
        /// set, builds a second form at the same position with its own memory DC.
        /// </summary>
        public bool InitializeOutput(int width, int height, double pitch, OutputColor outputColor, Point position, int outputDevice, bool enableOverlay)
        {
            // Save screen dimensions
            Width = width;
            Height = height;
            Pitch = pitch;
            OutputColor = outputColor;

            // Create a frame with dimensions cropped by Padding
            cropForm = new CropForm(width, height, false);

            // Find which screen to place the output on
            var screens = Screen.AllScreens;

            if (screens.Length > 1 && outputDevice < screens.Length)
            {
                var device = screens[outputDevice];

                // Be careful not to position a negative location
                if (position.X == 0)
                {
                    cropForm.Location = new Point(
                    device.Bounds.X + position.X,
                    device.Bounds.Y + position.Y - Padding);

                    cropForm.Panel1.Left = 0;
                }
                else
                {
                    cropForm.Location = new Point(
                    device.Bounds.X + position.X - Padding,
                    device.Bounds.Y + position.Y - Padding);
                }
            }
            else
            {
                MessageBox.Show("No output device detected. Please check your cabling and restart DisplayLink Plus.");
                return false;
            }

            memBmp = new Bitmap(
                cropForm.Panel1.Width,
                cropForm.Panel1.Height,
                System.Drawing.Imaging.PixelFormat.Format32bppPArgb);

            Graphics canvas = cropForm.Panel1.CreateGraphics();
            IntPtr hDC = canvas.GetHdc();
            hMemdc = GDIGraphicsMethods.CreateCompatibleDC(hDC);

            hMemBmp = memBmp.GetHbitmap();
            GDIGraphicsMethods.SelectObject(hMemdc, hMemBmp);
            memDC = Graphics.FromHdc(hMemdc);

            canvas.ReleaseHdc(hDC);
            canvas.Dispose();

            cropForm.Show();

            if (enableOverlay)
            {
                // Set before the overlay objects exist, so FinalizeOutput will try to free them
                // from now on.
                _isOverlay = true;
                //draw overlay
                overlayCropForm = new CropForm(width, height, true);
                //set position
                if (screens.Length > 1 && outputDevice < screens.Length)
                {
                    var device = screens[outputDevice];

                    // Be careful not to position a negative location
                    if (position.X == 0)
                    {
                        overlayCropForm.Location = new Point(
                        device.Bounds.X + position.X,
                        device.Bounds.Y + position.Y - Padding);

                        overlayCropForm.Panel1.Left = 0;
                    }
                    else
                    {
                        overlayCropForm.Location = new Point(
                        device.Bounds.X + position.X - Padding,
                        device.Bounds.Y + position.Y - Padding);
                    }
                }
                else
                {
                    MessageBox.Show("No output device detected. Please check your cabling and restart DisplayLink Plus.");
                    return false;
                }

                // Same size and pixel format as the main bitmap, keeping alpha for the transparent
                // clear.
                memBmpOverlay   = new Bitmap(
                overlayCropForm.Panel1.Width,
                overlayCropForm.Panel1.Height,
                System.Drawing.Imaging.PixelFormat.Format32bppPArgb);

                Graphics canvasOverlay = overlayCropForm.Panel1.CreateGraphics();
                hDC = canvasOverlay.GetHdc();
                hMemdcOverlay = GDIGraphicsMethods.CreateCompatibleDC(hDC);

                hMemBmpOverlay = memBmpOverlay.GetHbitmap();
                GDIGraphicsMethods.SelectObject(hMemdcOverlay, hMemBmpOverlay);
                memDCOverlay = Graphics.FromHdc(hMemdcOverlay);

                canvasOverlay.ReleaseHdc(hDC);
                canvasOverlay.Dispose();

                overlayCropForm.Show();
            }

            return true;
        }
    }
}
