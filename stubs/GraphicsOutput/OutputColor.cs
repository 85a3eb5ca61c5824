// Stand-in for the host program's interface library: the colour modes an output offers.
namespace Welvanix.DisplayLink.Interfaces.GraphicsOutput
{
    public enum OutputColor
    {
        FullColor
    }
}
