using OpenTK.Graphics.OpenGL;
using SkiaSharp;

namespace ValtaTo.Core.Platforms.OpenGL
{
    public partial class OpenGLTransitionProvider
    {
        /// <summary>
        /// Uploads an image whose pixels PeekPixels can't reach (e.g. one decoded lazily from a
        /// file) by first reading them into an RGBA buffer, then uploading like LoadTexture.
        /// </summary>
        private unsafe void LoadTextureSkiaBugWorkaround(SKImage texture, bool sizeChanged)
        {
            var info = new SKImageInfo(texture.Width, texture.Height, SKColorType.Rgba8888, texture.AlphaType);
            var pixels = new byte[info.BytesSize];

            fixed (byte* buffer = pixels)
            {
                if (!texture.ReadPixels(info, (IntPtr)buffer, info.RowBytes, 0, 0))
                {
                    throw new InvalidOperationException("Can't read the pixels of a transition image");
                }

                if (sizeChanged)
                {
                    GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, texture.Width, texture.Height, 0, PixelFormat.Rgba, PixelType.UnsignedByte, (IntPtr)buffer);
                }
                else
                {
                    GL.TexSubImage2D(TextureTarget.Texture2D, 0, 0, 0, texture.Width, texture.Height, PixelFormat.Rgba, PixelType.UnsignedByte, (IntPtr)buffer);
                }
            }
        }
    }
}
