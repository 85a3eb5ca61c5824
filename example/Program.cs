// Does the host program's part for the Cropped VGA plug-in: finds the module by its [ModuleName],
// opens it on a monitor, draws frames and an overlay through it, and closes it.
// Arguments: monitor x y width height [image-file] [--overlay]
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Welvanix.DisplayLink.Interfaces.GraphicsOutput;

namespace Welvanix.DisplayLink.Example
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // The exit codes are 2 for a usage error, 1 when the module cannot open, and 0 after a
            // full run.
            if (args.Length < 5)
            {
                Console.Error.WriteLine("usage: CroppedVgaExample.exe monitor x y width height [image-file] [--overlay]");
                return 2;
            }
            // int.Parse throws on a non-numeric argument, and nothing here catches it.
            int monitor = int.Parse(args[0]);
            Point position = new Point(int.Parse(args[1]), int.Parse(args[2]));
            int width = int.Parse(args[3]);
            int height = int.Parse(args[4]);
            // The image file is the first argument after the fifth that is not "--overlay", and
            // the flag may come at any place. For example, "1 0 0 640 480 --overlay pic.png" gives
            // pic.png with the overlay on, while later arguments are ignored.
            string imageFile = args.Skip(5).FirstOrDefault(a => a != "--overlay");
            bool overlay = args.Contains("--overlay");

            // 1. Find the module as a host listing modules would.
            Assembly plugin = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CroppedVga.dll"));
            // First throws when no type carries the attribute; when several do, the first one
            // returned by GetTypes is taken.
            Type type = plugin.GetTypes().First(t => t.GetCustomAttribute<ModuleNameAttribute>() != null);
            string name = type.GetCustomAttribute<ModuleNameAttribute>().Name;
            // These values are read by reflection as public static properties, because the
            // interface does not carry them. Cast<string> throws if a key of the dictionary is not
            // a string.
            IDictionary colors = (IDictionary)Static(type, "SupportedOutputColors");
            Console.WriteLine("Module \"{0}\" ({1}): colours {2}; can be positioned: {3}; duplication restriction: {4}",
                name, type.FullName, string.Join(", ", colors.Keys.Cast<string>()), Static(type, "CanBePositioned"),
                Static(type, "DuplicationRestriction") ?? "none");
            // CreateInstance needs a public parameterless constructor. The cast throws if the
            // module lacks the overlay interface.
            IGraphicsOutputWithOverlay output = (IGraphicsOutputWithOverlay)Activator.CreateInstance(type);
            Console.WriteLine("Authenticate answers \"{0}\"", output.Authenticate("example host"));

            // 2. Open it.
            if (!output.InitializeOutput(width, height, width * 4, OutputColor.FullColor, position, monitor, overlay))
            {
                // The call above passes a pitch of width * 4 bytes, so a width of 640 gives 2560.
                Console.Error.WriteLine("The module could not open an output on monitor {0}.", monitor);
                return 1;
            }
            Hold("Opened a {0}x{1} output on monitor {2} at {3}{4}.", width, height, monitor, position, overlay ? " with an overlay" : "");

            // 3. A frame drawn through its Graphics.
            Graphics frame = output.GetGraphics();
            frame.Clear(Color.Navy);
            // The ellipse is centred: on a 640x480 output it starts at (160, 120) and measures
            // 320x240.
            frame.FillEllipse(Brushes.Gold, width / 4, height / 4, width / 2, height / 2);
            using (Font font = new Font(FontFamily.GenericSansSerif, 16))
            {
                frame.DrawString(name, font, Brushes.White, 10, 10);
            }
            // Only this call puts what was drawn through the module's Graphics on the screen.
            output.DisplayBitmap(1f);
            Hold("Frame: navy background, a gold ellipse and the module's name.");

            // 4. An image file as the frame.
            Bitmap image = imageFile == null ? null : new Bitmap(imageFile);
            if (image != null)
            {
                output.DisplayBitmap(image, 1f);
                Hold("Frame: the image {0}.", imageFile);
            }

            // 5. The overlay.
            if (overlay)
            {
                Graphics shapes = output.GetOverlayGraphics();
                shapes.SmoothingMode = SmoothingMode.AntiAlias;
                using (Brush red = new SolidBrush(Color.FromArgb(128, Color.Red)))
                using (Brush green = new SolidBrush(Color.FromArgb(128, Color.Lime)))
                {
                    // On a 640x480 output the red square spans (80, 60) to (400, 300) and the
                    // green circle spans (240, 180) to (560, 420). Their overlap shows the two
                    // colours blending.
                    shapes.FillRectangle(red, width / 8, height / 8, width / 2, height / 2);
                    shapes.FillEllipse(green, width * 3 / 8, height * 3 / 8, width / 2, height / 2);
                }
                output.DisplayOverlayBitmap(1f);
                Hold("Overlay: a half-transparent red square and green circle.");
                if (image != null)
                {
                    output.DisplayOverlayBitmap(image, 1f);
                    Hold("Overlay: the image {0}, scaled to the output.", imageFile);
                }
                // The overlay is cleared first; the frame is cleared and the output is closed
                // after it.
                output.ClearOverlayDisplay();
                Hold("Overlay cleared.");
            }

            // 6. Close it.
            output.ClearDisplay();
            Hold("Frame cleared to black.");
            // FinalizeOutput comes last, after the final ClearDisplay.
            output.FinalizeOutput();
            Console.WriteLine("Output closed.");
            return 0;
        }

        private static object Static(Type type, string property)
        {
            // GetProperty gives null when no public static property has that name, and GetValue
            // then throws NullReferenceException. The null target is used because the property is
            // static.
            return type.GetProperty(property, BindingFlags.Public | BindingFlags.Static).GetValue(null);
        }

        // Keeps the step on the screen for two seconds while the windows' messages are pumped.
        private static void Hold(string format, params object[] values)
        {
            Console.WriteLine(format, values);
            // The window is pumped about a hundred times in two seconds; a single two-second sleep
            // would stop the windows from painting.
            DateTime end = DateTime.Now.AddSeconds(2);
            while (DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }
    }
}
