// Stand-in for OpenTK 4's GLFW bindings: the few entry points of the system GLFW 3.3
// (libglfw.so.3) that GameWindow needs.
using System.Runtime.InteropServices;

namespace OpenTK.Windowing.Desktop
{
    internal static class Glfw
    {
        /// <summary>
        /// Only the Linux name of the GLFW 3 library is bound here; OpenTK resolves GLFW's library
        /// name for each platform.
        /// </summary>
        private const string Library = "libglfw.so.3";

        public const int Focused = 0x00020001;
        public const int Resizable = 0x00020003;
        public const int Visible = 0x00020004;
        public const int Decorated = 0x00020005;
        public const int ContextVersionMajor = 0x00022002;
        public const int ContextVersionMinor = 0x00022003;
        public const int OpenGLForwardCompat = 0x00022006;
        public const int OpenGLProfile = 0x00022008;
        public const int OpenGLCoreProfile = 0x00032001;

        [DllImport(Library, EntryPoint = "glfwInit")]
        public static extern int Init();

        [DllImport(Library, EntryPoint = "glfwGetError")]
        public static extern int GetError(out IntPtr description);

        [DllImport(Library, EntryPoint = "glfwWindowHint")]
        public static extern void WindowHint(int hint, int value);

        [DllImport(Library, EntryPoint = "glfwGetPrimaryMonitor")]
        public static extern IntPtr GetPrimaryMonitor();

        [DllImport(Library, EntryPoint = "glfwCreateWindow")]
        public static extern IntPtr CreateWindow(int width, int height, [MarshalAs(UnmanagedType.LPUTF8Str)] string title, IntPtr monitor, IntPtr share);

        [DllImport(Library, EntryPoint = "glfwDestroyWindow")]
        public static extern void DestroyWindow(IntPtr window);

        [DllImport(Library, EntryPoint = "glfwShowWindow")]
        public static extern void ShowWindow(IntPtr window);

        [DllImport(Library, EntryPoint = "glfwHideWindow")]
        public static extern void HideWindow(IntPtr window);

        [DllImport(Library, EntryPoint = "glfwGetWindowAttrib")]
        public static extern int GetWindowAttrib(IntPtr window, int attrib);

        [DllImport(Library, EntryPoint = "glfwMakeContextCurrent")]
        public static extern void MakeContextCurrent(IntPtr window);

        [DllImport(Library, EntryPoint = "glfwSwapBuffers")]
        public static extern void SwapBuffers(IntPtr window);

        [DllImport(Library, EntryPoint = "glfwGetProcAddress")]
        public static extern IntPtr GetProcAddress([MarshalAs(UnmanagedType.LPUTF8Str)] string procName);

        /// <summary>
        /// The description of GLFW's last error, for exception messages.
        /// </summary>
        public static string LastError()
        {
            int code = GetError(out IntPtr description);
            return $"GLFW error 0x{code:X}: {Marshal.PtrToStringUTF8(description)}";
        }
    }
}
