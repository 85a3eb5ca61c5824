/*
 * Shows a fixed-size picture in a borderless, topmost window that never takes focus. The window
 * copies a device context into its inner panel, or in overlay mode pushes a bitmap with per-pixel
 * alpha onto the layered window. The sizing constructor places the window on the second screen's
 * working area when there is more than one monitor, and otherwise at the origin. It then sizes the
 * panel and a 5-pixel frame around it. A user close is cancelled unless CallingClosed is set.
 */
using Welvanix.DisplayLink.Interfaces.GraphicsOutput;
using System;
using System.Drawing;
using System.Windows.Forms;
using static Welvanix.DisplayLink.Interfaces.GraphicsOutput.GDIGraphicsMethods;

namespace Welvanix.DisplayLink.GraphicsOutputs.CroppedVga
{
    public partial class CropForm : Form
    {
        /// <summary>
        /// Stops the window from taking focus when it is clicked.
        /// </summary>
        private const Int32 WS_EX_NOACTIVATE = 0x08000000;

        // To make the window not show up in the Alt+Tab menu
        private const Int32 WS_EX_TOOLWINDOW = 0x00000080;

        // To make the window transparent
        private const Int32 WS_EX_TRANSPARENT = 0x20;

        /// <summary>
        /// Needed so that UpdateLayeredWindow in SetImageOverlay can draw this window.
        /// </summary>
        private const Int32 WS_EX_LAYERED = 0x00080000;

        public CropForm()
        {
            InitializeComponent();
        }

        // Use this version of the constructor if you want to express size in terms of the number of pixels
        public CropForm(Int32 width, Int32 height, bool isOverlay) : this()
        {
            // Set before SetZoom, because SetZoom reads IsOverlay to decide whether to hide the
            // panel.
            _isOverlay = isOverlay;

            // Screen.AllScreens[1] is safe to index only when a second monitor exists, and the
            // order of screens comes from the system.
            if (SystemInformation.MonitorCount > 1)
            {
                this.Left = Screen.AllScreens[1].WorkingArea.Left;
                this.Top = Screen.AllScreens[1].WorkingArea.Top;
            }
            else
            {
                this.Left = 0;
                this.Top = 0;
            }

            // For example, 640 by 480 gives a panel of 640x480 at (5,5) and a form of 650x490.
            userWidth = width;
            userHeight = height;
            SetZoom();
        }

        bool _isOverlay;
        public bool IsOverlay
        {
            get { return _isOverlay; }
            set
            {
                // Setting this to false leaves TopMost as it was.
                _isOverlay = value;
                if(_isOverlay)
                {
                    TopMost = true;
                }
            }
        }

        Int32 userHeight;

        Int32 userWidth;

        /// <summary>
        /// Only read when the window handle is created, so the layered style applies only if
        /// IsOverlay is already true at that point.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= WS_EX_NOACTIVATE;
                cp.ExStyle |= WS_EX_TOOLWINDOW;
                cp.ExStyle |= WS_EX_TRANSPARENT;
                if (IsOverlay)
                {
                    cp.ExStyle |= WS_EX_LAYERED;
                }
                return cp;
            }
        }

        public Boolean CallingClosed { get; set; }

        private void SetZoom()
        {
            // Set the size of the panel the same as the actual display dimensions
            Panel1.Width = userWidth;
            Panel1.Height = userHeight;

            // Now set the size of the form so that it is a forced frame around the picture presented
            this.Width = Panel1.Width + 10;
            this.Height = Panel1.Height + 10;

            // The hidden panel's size and position still define the area that SetImageOverlay
            // draws into.
            if(IsOverlay)
            {
                Panel1.Visible = false;
                return;
            }
        }

        private void CropForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Close() from code also reports UserClosing, so code that wants to close the form
            // must first set CallingClosed to true.
            if (e.CloseReason == CloseReason.UserClosing && !CallingClosed)
            {
                e.Cancel = true;
                return;
            }
        }

        /// <summary>
        /// Copies the top-left panel-sized region of the source DC onto the panel. The HDC is
        /// released before the Graphics object is disposed.
        /// </summary>
        internal void SetImage(IntPtr newImageDC)
        {
            // Get the handle for the panel
            Graphics g = Graphics.FromHwnd(Panel1.Handle);
            IntPtr g_DC = g.GetHdc();

            BitBlt(g_DC, 0, 0, Panel1.Width, Panel1.Height, newImageDC, 0, 0, TernaryRasterOperations.SRCCOPY);

            g.ReleaseHdc(g_DC);
            g.Dispose();
        }

        /// <summary>
        /// Passes the caller's DC straight to UpdateLayeredWindow, so that DC must hold a 32-bit
        /// bitmap with premultiplied alpha.
        /// </summary>
        public void SetImageOverlay(IntPtr newImageDC)
        {
            IntPtr screenDC = GDIGraphicsMethods.GetDC(IntPtr.Zero);
            IntPtr memDc = CreateCompatibleDC(screenDC);

            IntPtr hBitmap = IntPtr.Zero;
            IntPtr oldBitmap = IntPtr.Zero;

            try
            {
                // Get absolute location of the panel on screen
                var size = Panel1.Size;
                var pointSource = new Point(0, 0);
                // UpdateLayeredWindow needs screen coordinates. For example, a form at (1920,0)
                // with the panel at (5,5) gives (1925,5).
                var pointDest = new Point(this.Left + Panel1.Left, this.Top + Panel1.Top);

                BLENDFUNCTION blend = new BLENDFUNCTION();
                blend.BlendOp = (Byte)BlendOperations.AC_SRC_OVER;
                blend.BlendFlags = 0;
                // A value of 0xFF applies each pixel's own alpha without scaling it.
                blend.SourceConstantAlpha = 0xFF;
                blend.AlphaFormat = (Byte)BlendValues.AC_SRC_ALPHA;

                if (!UpdateLayeredWindow(this.Handle, screenDC, ref pointDest, ref size, newImageDC, ref pointSource, 0, ref blend, (Int32)BlendFlags.ULW_ALPHA))
                {
                    GDIGraphicsMethods.GetLastError();
                }

                GDIGraphicsMethods.ReleaseDC(IntPtr.Zero, screenDC);
                if (hBitmap != IntPtr.Zero)
                {
                    SelectObject(memDc, oldBitmap);
                    DeleteObject(hBitmap);
                }
                DeleteDC(memDc);
            }
            catch (Exception)
            {
            }
        }

        public void SetImageOverlay(Image image)
        {
            IntPtr screenDC = GDIGraphicsMethods.GetDC(IntPtr.Zero);
            IntPtr memDc = CreateCompatibleDC(screenDC);
            IntPtr hBitmap = IntPtr.Zero;
            IntPtr oldBitmap = IntPtr.Zero;

            try
            {
                // Create a GDI bitmap with our new Alpha Channel encoded image
                Bitmap newImage = new Bitmap(image, Panel1.Width, Panel1.Height);
                hBitmap = newImage.GetHbitmap(Color.FromArgb(0));
                // The bitmap is selected into memDc so that UpdateLayeredWindow can read it. The
                // previous bitmap is put back before DeleteObject, because a bitmap still selected
                // into a DC cannot be deleted.
                oldBitmap = SelectObject(memDc, hBitmap);

                // Get absolute location of the panel on screen
                var size = newImage.Size;
                var pointSource = new Point(0, 0);
                var pointDest = new Point(this.Left + Panel1.Left, this.Top + Panel1.Top);

                BLENDFUNCTION blend = new BLENDFUNCTION();
                blend.BlendOp = (byte)BlendOperations.AC_SRC_OVER;
                blend.BlendFlags = 0;
                blend.SourceConstantAlpha = 0xFF;
                blend.AlphaFormat = (byte)BlendValues.AC_SRC_ALPHA;

                if (!UpdateLayeredWindow(this.Handle, screenDC, ref pointDest, ref size, memDc, ref pointSource, 0, ref blend, (Int32)BlendFlags.ULW_ALPHA))
                {
                    GDIGraphicsMethods.GetLastError();
                }

                newImage.Dispose();
                GDIGraphicsMethods.ReleaseDC(IntPtr.Zero, screenDC);
                if (hBitmap != IntPtr.Zero)
                {
                    SelectObject(memDc, oldBitmap);
                    DeleteObject(hBitmap);
                }
                DeleteDC(memDc);
            }
            catch (Exception)
            {
            }
        }

        private delegate void DelegateSetImage(Bitmap image, OutputColor outputColor);

        private void CropForm_MouseEnter(object sender, EventArgs e)
        {
            // Hide the cursor completely while hovering over the CropForm
            Cursor.Hide();
        }

        private void CropForm_MouseLeave(object sender, EventArgs e)
        {
            Cursor.Show();
        }

        /// <summary>
        /// Moving from the frame onto the panel raises the form's MouseLeave, so the panel needs
        /// its own Hide/Show pair to keep the cursor hidden over the picture.
        /// </summary>
        private void Panel1_MouseEnter(object sender, EventArgs e)
        {
            Cursor.Hide();
        }

        private void Panel1_MouseLeave(object sender, EventArgs e)
        {
            Cursor.Show();
        }
    }
}
