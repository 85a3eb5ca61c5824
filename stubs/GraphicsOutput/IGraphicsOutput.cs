// Stand-in for the host program's interface library: what the host calls on a graphics output.
using System.Drawing;

namespace Welvanix.DisplayLink.Interfaces.GraphicsOutput
{
    public interface IGraphicsOutput
    {
        bool InitializeOutput(int width, int height, double pitch, OutputColor outputColor, Point position, int outputDevice);

        Graphics GetGraphics();

        bool DisplayBitmap(float redNormValue);

        bool DisplayBitmap(Bitmap bitmap, float redNormValue);

        bool ClearDisplay();

        void FinalizeOutput();

        string Authenticate(string hostAuth);
    }

    public interface IGraphicsOutputWithOverlay : IGraphicsOutput
    {
        bool InitializeOutput(int width, int height, double pitch, OutputColor outputColor, Point position, int outputDevice, bool enableOverlay);

        Graphics GetOverlayGraphics();

        bool DisplayOverlayBitmap(float redNormValue);

        bool DisplayOverlayBitmap(Bitmap bitmap, float redNormValue);

        bool ClearOverlayDisplay();
    }
}
