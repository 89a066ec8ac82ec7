// Stand-in for OpenTK 4's IGraphicsContext: the window's OpenGL context.
namespace OpenTK.Windowing.Common
{
    public interface IGraphicsContext
    {
        /// <summary>
        /// Shows the back buffer and makes the front buffer the next one drawn into.
        /// </summary>
        void SwapBuffers();
    }
}
