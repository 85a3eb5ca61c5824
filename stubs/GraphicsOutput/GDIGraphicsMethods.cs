// Stand-in for the host program's interface library: the gdi32/user32 calls that the plug-in makes
// on Windows, done with System.Drawing so that they work under Mono, where those DLLs don't exist.
// An HDC here is the native pointer of a Graphics (Graphics.GetHdc), an HBITMAP that of a GDI+
// image (Bitmap.GetHbitmap). X11 has no compositor here, so a layered window shows its transparent
// parts as the form's black, not as what lies beneath it.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Welvanix.DisplayLink.Interfaces.GraphicsOutput
{
    public static class GDIGraphicsMethods
    {
        public enum TernaryRasterOperations : uint
        {
            SRCCOPY = 0x00CC0020
        }

        public enum BlendOperations : byte
        {
            AC_SRC_OVER = 0x00
        }

        public enum BlendValues : byte
        {
            AC_SRC_ALPHA = 0x01
        }

        public enum BlendFlags
        {
            ULW_ALPHA = 0x02
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct BLENDFUNCTION
        {
            public byte BlendOp;
            public byte BlendFlags;
            public byte SourceConstantAlpha;
            public byte AlphaFormat;
        }

        // A memory DC: the bitmap that holds its pixels, the Graphics whose HDC is its handle (kept
        // referenced while that HDC is out) and the HBITMAP selected into it.
        private class MemoryDC
        {
            public Bitmap Pixels;
            public Graphics Graphics;
            public IntPtr Selected;
        }

        private static readonly Dictionary<IntPtr, Graphics> windowDCs = new Dictionary<IntPtr, Graphics>();
        private static readonly Dictionary<IntPtr, MemoryDC> memoryDCs = new Dictionary<IntPtr, MemoryDC>();
        // The HBITMAPs selected so far, each read once; a bitmap's pixels are kept here while it is
        // not selected.
        private static readonly Dictionary<IntPtr, Bitmap> bitmaps = new Dictionary<IntPtr, Bitmap>();

        [DllImport("gdiplus.dll")]
        private static extern int GdipDisposeImage(IntPtr image);

        public static IntPtr GetDC(IntPtr hWnd)
        {
            Graphics graphics = Graphics.FromHwnd(hWnd);
            IntPtr hdc = graphics.GetHdc();
            windowDCs[hdc] = graphics;
            return hdc;
        }

        public static int ReleaseDC(IntPtr hWnd, IntPtr hDC)
        {
            Graphics graphics;
            if (!windowDCs.TryGetValue(hDC, out graphics))
            {
                return 0;
            }
            windowDCs.Remove(hDC);
            graphics.ReleaseHdc(hDC);
            graphics.Dispose();
            return 1;
        }

        public static IntPtr CreateCompatibleDC(IntPtr hdc)
        {
            // Large enough for any bitmap that fits on the screens.
            Rectangle screens = SystemInformation.VirtualScreen;
            MemoryDC dc = new MemoryDC { Pixels = new Bitmap(screens.Width, screens.Height, PixelFormat.Format32bppPArgb) };
            dc.Graphics = Graphics.FromImage(dc.Pixels);
            IntPtr handle = dc.Graphics.GetHdc();
            memoryDCs[handle] = dc;
            return handle;
        }

        public static bool DeleteDC(IntPtr hdc)
        {
            MemoryDC dc;
            if (!memoryDCs.TryGetValue(hdc, out dc))
            {
                return false;
            }
            memoryDCs.Remove(hdc);
            dc.Graphics.ReleaseHdc(hdc);
            dc.Graphics.Dispose();
            dc.Pixels.Dispose();
            return true;
        }

        public static IntPtr SelectObject(IntPtr hdc, IntPtr hgdiobj)
        {
            MemoryDC dc;
            if (!memoryDCs.TryGetValue(hdc, out dc))
            {
                return IntPtr.Zero;
            }

            IntPtr previous = dc.Selected;
            Bitmap bitmap;
            if (bitmaps.TryGetValue(previous, out bitmap))
            {
                // What was drawn through the DC stays with the bitmap that was selected then.
                Copy(dc.Pixels, bitmap);
            }

            using (Graphics pixels = Graphics.FromImage(dc.Pixels))
            {
                pixels.Clear(Color.Transparent);
            }
            if (hgdiobj != IntPtr.Zero)
            {
                if (!bitmaps.TryGetValue(hgdiobj, out bitmap))
                {
                    using (Image image = Image.FromHbitmap(hgdiobj))
                    {
                        bitmap = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppPArgb);
                        Copy(image, bitmap);
                    }
                    bitmaps[hgdiobj] = bitmap;
                }
                Copy(bitmap, dc.Pixels);
            }
            dc.Selected = hgdiobj;
            return previous;
        }

        public static bool DeleteObject(IntPtr hObject)
        {
            Bitmap bitmap;
            if (!bitmaps.TryGetValue(hObject, out bitmap))
            {
                return false;
            }
            // As on Windows, a bitmap that is selected into a DC is not deleted.
            foreach (MemoryDC dc in memoryDCs.Values)
            {
                if (dc.Selected == hObject)
                {
                    return false;
                }
            }
            bitmaps.Remove(hObject);
            bitmap.Dispose();
            GdipDisposeImage(hObject);
            return true;
        }

        public static bool BitBlt(IntPtr hdc, int nXDest, int nYDest, int nWidth, int nHeight, IntPtr hdcSrc, int nXSrc, int nYSrc, TernaryRasterOperations dwRop)
        {
            MemoryDC source;
            if (!memoryDCs.TryGetValue(hdcSrc, out source))
            {
                return false;
            }
            // Disposed at once: only then do the pixels reach the window.
            using (Graphics destination = Graphics.FromHdc(hdc))
            {
                destination.CompositingMode = CompositingMode.SourceCopy;
                destination.DrawImage(source.Pixels, new Rectangle(nXDest, nYDest, nWidth, nHeight), new Rectangle(nXSrc, nYSrc, nWidth, nHeight), GraphicsUnit.Pixel);
            }
            return true;
        }

        public static bool UpdateLayeredWindow(IntPtr hwnd, IntPtr hdcDst, ref Point pptDst, ref Size psize, IntPtr hdcSrc, ref Point pptSrc, int crKey, ref BLENDFUNCTION pblend, int dwFlags)
        {
            Control window = Control.FromHandle(hwnd);
            MemoryDC source;
            if (window == null || !memoryDCs.TryGetValue(hdcSrc, out source))
            {
                return false;
            }

            // Windows keeps a layered window's picture itself; here the window's background image
            // keeps it, blended over the form's colour for want of a compositor.
            Bitmap picture = new Bitmap(psize.Width, psize.Height, PixelFormat.Format32bppPArgb);
            using (Graphics graphics = Graphics.FromImage(picture))
            {
                graphics.Clear(window.BackColor);
                graphics.DrawImage(source.Pixels, new Rectangle(Point.Empty, psize), new Rectangle(pptSrc, psize), GraphicsUnit.Pixel);
            }
            Image old = window.BackgroundImage;
            window.BackgroundImage = picture;
            if (old != null)
            {
                old.Dispose();
            }
            window.Bounds = new Rectangle(pptDst, psize);
            window.Refresh();
            return true;
        }

        public static int GetLastError()
        {
            return Marshal.GetLastWin32Error();
        }

        private static void Copy(Image from, Bitmap to)
        {
            using (Graphics graphics = Graphics.FromImage(to))
            {
                graphics.CompositingMode = CompositingMode.SourceCopy;
                graphics.DrawImage(from, new Rectangle(0, 0, from.Width, from.Height), 0, 0, from.Width, from.Height, GraphicsUnit.Pixel);
            }
        }
    }
}
