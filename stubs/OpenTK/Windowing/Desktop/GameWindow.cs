// Stand-in for OpenTK 4's GameWindow: a GLFW window with an OpenGL 3.3 core context, made
// current on construction with the GL bindings loaded, as OpenTK does. Its frame loop (Run) is
// not served.
using OpenTK.Graphics.OpenGL;
using OpenTK.Windowing.Common;

namespace OpenTK.Windowing.Desktop
{
    public class GameWindow : IDisposable
    {
        private IntPtr _window;

        private readonly GlfwGraphicsContext _context;

        /// <summary>
        /// gameWindowSettings is never read; OpenTK keeps its frequencies for Run, which this stub
        /// doesn't have.
        /// </summary>
        public GameWindow(GameWindowSettings gameWindowSettings, NativeWindowSettings nativeWindowSettings)
        {
            if (Glfw.Init() == 0)
            {
                throw new InvalidOperationException(Glfw.LastError());
            }

            Glfw.WindowHint(Glfw.Visible, nativeWindowSettings.StartVisible ? 1 : 0);
            Glfw.WindowHint(Glfw.Focused, nativeWindowSettings.StartFocused ? 1 : 0);
            Glfw.WindowHint(Glfw.Resizable, nativeWindowSettings.WindowBorder == WindowBorder.Resizable ? 1 : 0);
            Glfw.WindowHint(Glfw.Decorated, nativeWindowSettings.WindowBorder == WindowBorder.Hidden ? 0 : 1);
            Glfw.WindowHint(Glfw.ContextVersionMajor, 3);
            Glfw.WindowHint(Glfw.ContextVersionMinor, 3);
            Glfw.WindowHint(Glfw.OpenGLProfile, Glfw.OpenGLCoreProfile);
            Glfw.WindowHint(Glfw.OpenGLForwardCompat, 1);

            IntPtr monitor = nativeWindowSettings.IsFullscreen ? Glfw.GetPrimaryMonitor() : IntPtr.Zero;
            _window = Glfw.CreateWindow(nativeWindowSettings.Size.X, nativeWindowSettings.Size.Y, "OpenTK Window", monitor, IntPtr.Zero);
            if (_window == IntPtr.Zero)
            {
                throw new InvalidOperationException(Glfw.LastError());
            }

            _context = new GlfwGraphicsContext(_window);
            MakeCurrent();
            GL.LoadBindings(Glfw.GetProcAddress);
        }

        public IGraphicsContext Context => _context;

        public bool IsVisible
        {
            get => Glfw.GetWindowAttrib(_window, Glfw.Visible) != 0;
            set
            {
                if (value)
                {
                    Glfw.ShowWindow(_window);
                }
                else
                {
                    Glfw.HideWindow(_window);
                }
            }
        }

        public void MakeCurrent()
        {
            Glfw.MakeContextCurrent(_window);
        }

        /// <summary>
        /// Destroys the window and its context; the window can't be used afterwards.
        /// </summary>
        public void Close()
        {
            if (_window != IntPtr.Zero)
            {
                Glfw.DestroyWindow(_window);
                _window = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Releases the window and its context, as Close does here.
        /// </summary>
        public void Dispose()
        {
            Close();
        }

        private class GlfwGraphicsContext : IGraphicsContext
        {
            private readonly IntPtr _window;

            public GlfwGraphicsContext(IntPtr window)
            {
                _window = window;
            }

            public void SwapBuffers()
            {
                Glfw.SwapBuffers(_window);
            }
        }
    }
}
