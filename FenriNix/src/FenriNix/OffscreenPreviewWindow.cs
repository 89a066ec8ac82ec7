using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace FenriNix;

/// <summary>
/// A real top-level window placed off-screen, so the compositor still draws it but no one sees
/// it on a monitor. OBS renders the canvas into it, and the parent application captures it. The
/// window lives on its own thread, which runs its message loop until Dispose.
/// </summary>
internal sealed class OffscreenPreviewWindow : IDisposable
{
    private const uint WS_POPUP = 0x80000000;
    private const uint WS_VISIBLE = 0x10000000;
    private const uint WS_EX_TOOLWINDOW = 0x00000080;
    private const uint WS_EX_NOACTIVATE = 0x08000000;
    private const uint WM_DESTROY = 0x0002;
    private const uint WM_CLOSE = 0x0010;
    private const int OffscreenX = -20000;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern ushort RegisterClassExW(ref WNDCLASSEX lpwcx);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)][return: MarshalAs(UnmanagedType.Bool)] private static extern bool UnregisterClassW(string lpClassName, IntPtr hInstance);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr CreateWindowExW(uint dwExStyle, string lpClassName, string lpWindowName, uint dwStyle, int X, int Y, int nWidth, int nHeight, IntPtr hWndParent, IntPtr hMenu, IntPtr hInstance, IntPtr lpParam);
    [DllImport("user32.dll")][return: MarshalAs(UnmanagedType.Bool)] private static extern bool DestroyWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern IntPtr DefWindowProcW(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] private static extern int GetMessageW(out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax);
    [DllImport("user32.dll")][return: MarshalAs(UnmanagedType.Bool)] private static extern bool TranslateMessage(ref MSG lpMsg);
    [DllImport("user32.dll")] private static extern IntPtr DispatchMessageW(ref MSG lpMsg);
    [DllImport("user32.dll")][return: MarshalAs(UnmanagedType.Bool)] private static extern bool PostMessageW(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] private static extern void PostQuitMessage(int nExitCode);

    private delegate IntPtr WndProc(IntPtr hwnd, uint uMsg, IntPtr wParam, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASSEX
    {
        public int cbSize;
        public uint style;
        public IntPtr lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public IntPtr hInstance;
        public IntPtr hIcon;
        public IntPtr hCursor;
        public IntPtr hbrBackground;
        public string? lpszMenuName;
        public string lpszClassName;
        public IntPtr hIconSm;
    }

    private struct POINT { public int X, Y; }

    private struct MSG
    {
        public IntPtr hwnd;
        public uint message;
        public IntPtr wParam;
        public IntPtr lParam;
        public uint time;
        public POINT pt;
        public uint lPrivate;
    }

    /// <summary>Kept in a field so the delegate is not collected while native code holds it.</summary>
    private readonly WndProc _wndProc;
    private readonly string _className;
    private readonly Thread _thread;
    private bool _disposed;

    public IntPtr Handle { get; private set; }
    public string Title { get; }
    public int Width { get; }
    public int Height { get; }

    /// <summary>
    /// Creates the window on a new thread and waits until it exists. Throws when the window
    /// cannot be created.
    /// </summary>
    public OffscreenPreviewWindow(int width, int height)
    {
        Width = width;
        Height = height;
        Title = $"Recorder Preview {Environment.ProcessId}";
        _className = $"RecorderPreview{Environment.ProcessId}_{Guid.NewGuid():N}";
        _wndProc = WindowProc;
        Exception? error = null;
        using ManualResetEventSlim ready = new ManualResetEventSlim(false);
        _thread = new Thread(() =>
        {
            IntPtr instance = Marshal.GetHINSTANCE(typeof(OffscreenPreviewWindow).Module);
            bool registered = false;
            try
            {
                WNDCLASSEX wc = new WNDCLASSEX
                {
                    cbSize = Marshal.SizeOf<WNDCLASSEX>(),
                    lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_wndProc),
                    hInstance = instance,
                    lpszClassName = _className
                };
                registered = RegisterClassExW(ref wc) != 0;
                if (!registered)
                    throw new InvalidOperationException($"RegisterClassEx failed (error {Marshal.GetLastPInvokeError()}).");
                // A tool window is left out of the taskbar and of the recorder's own window search.
                Handle = CreateWindowExW(WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE, _className, Title, WS_POPUP | WS_VISIBLE,
                    OffscreenX, 0, width, height, IntPtr.Zero, IntPtr.Zero, instance, IntPtr.Zero);
                if (Handle == IntPtr.Zero)
                    throw new InvalidOperationException($"CreateWindowEx failed (error {Marshal.GetLastPInvokeError()}).");
            }
            catch (Exception ex)
            {
                error = ex;
                if (registered)
                    UnregisterClassW(_className, instance);
                ready.Set();
                return;
            }
            ready.Set();
            // GetMessage returns 0 after PostQuitMessage (WM_DESTROY) and -1 on error.
            while (GetMessageW(out MSG msg, IntPtr.Zero, 0, 0) > 0)
            {
                TranslateMessage(ref msg);
                DispatchMessageW(ref msg);
            }
            UnregisterClassW(_className, instance);
        })
        { IsBackground = true, Name = "preview-window" };
        _thread.Start();
        ready.Wait();
        if (error != null)
            throw error;
    }

    private IntPtr WindowProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
    {
        if (msg == WM_DESTROY)
        {
            PostQuitMessage(0);
            return IntPtr.Zero;
        }
        // WM_CLOSE goes to DefWindowProc, which destroys the window on this thread.
        return DefWindowProcW(hWnd, msg, wParam, lParam);
    }

    /// <summary>Closes the window from its own thread and waits for the message loop to end.</summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        if (PostMessageW(Handle, WM_CLOSE, IntPtr.Zero, IntPtr.Zero))
            _thread.Join(5000);
    }
}
