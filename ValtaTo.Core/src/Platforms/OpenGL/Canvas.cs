/*
 * Creates a hidden, fixed-size OpenTK window whose only job is to provide an OpenGL context. The
 * context is made current on the constructing thread, and the transition provider renders
 * offscreen through it and calls OnUpdate after each frame.
 */
using OpenTK.Windowing.Common;
using OpenTK.Windowing.Desktop;
using System;

namespace ValtaTo.Core.Platforms.OpenGL
{
    public class Canvas : IDisposable
    {
        private GameWindow _window;

        public Canvas(int width, int height, int fps)
        {
            NativeWindowSettings nativeWindowSettings = new NativeWindowSettings();
            nativeWindowSettings.Size = new OpenTK.Mathematics.Vector2i(width, height);
            nativeWindowSettings.StartVisible = false;
            nativeWindowSettings.StartFocused = false;

            nativeWindowSettings.IsFullscreen = false;
            nativeWindowSettings.WindowBorder = WindowBorder.Fixed;

            GameWindowSettings gameSettings = new GameWindowSettings();
            // These frequencies only matter to the window's own run loop, which this class never
            // starts.
            gameSettings.RenderFrequency = 1.0;
            gameSettings.UpdateFrequency = 1.0;

            _window = new GameWindow(gameSettings, nativeWindowSettings);
            _window.IsVisible = false;

            // GL calls work only on the thread where this context is current, so rendering must
            // stay on the constructing thread.
            _window.MakeCurrent();
        }

        public void Dispose()
        {
            _window.Close();
            _window.Dispose();
        }

        public void OnUpdate()
        {
            // Process calls this after ReadPixels, so the rendered pixels are already copied out.
            _window.Context.SwapBuffers();
        }
    }
}
