// Stand-in for OpenTK 4's NativeWindowSettings: how GameWindow creates its window, with
// OpenTK's defaults.
using OpenTK.Mathematics;
using OpenTK.Windowing.Common;

namespace OpenTK.Windowing.Desktop
{
    public class NativeWindowSettings
    {
        /// <summary>
        /// Size of the window's client area in pixels.
        /// </summary>
        public Vector2i Size { get; set; } = new Vector2i(640, 360);

        public bool StartVisible { get; set; } = true;

        public bool StartFocused { get; set; } = true;

        /// <summary>
        /// Makes the window fullscreen on the primary monitor.
        /// </summary>
        public bool IsFullscreen { get; set; }

        public WindowBorder WindowBorder { get; set; } = WindowBorder.Resizable;
    }
}
