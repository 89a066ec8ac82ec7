// Stand-in for OpenTK 4's WindowBorder.
namespace OpenTK.Windowing.Common
{
    public enum WindowBorder
    {
        Resizable,
        Fixed,
        Hidden,
    }
}
