using OpenTK.Graphics.OpenGL;
using ValtaTo.Core.Transitions;
using SkiaSharp;
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace ValtaTo.Core.Platforms.OpenGL
{
    public partial class OpenGLTransitionProvider : TransitionProvider, IDisposable
    {
        private Canvas _canvas;

        private int _width;
        private int _height;

        private int _VAO;
        private int _VBO;

        private int _fromTexture;
        private int _toTexture;

        private float _ratio;
        
        private SKImageInfo? _fromPreviousSize;
        private SKImageInfo? _toPreviousSize;

        private static readonly float[] vertices = {
            //Position
            -1.0f, -1.0f,
            1.0f, -1.0f,
            -1.0f,  1.0f,

            -1.0f,  1.0f,
            1.0f, -1.0f,
            1.0f,  1.0f,
        };

        // Just the resulting image data stored in RAM
        private byte[] _pixelBuffer;

        private GCHandle _pixelBufferHandle;

        public OpenGLTransitionProvider(int width, int height, Canvas canvas)
        {
            _canvas = canvas;
            
            _width = width;
            _height = height;
            // Output aspect ratio, passed to the shader as ratio, _fromR and _toR alike, so the
            // shader's aspect correction factors are all 1.
            _ratio = (float)width / (float)height;
            
            _pixelBuffer = new byte[width * height * 4];
            // The buffer is pinned so CreateImage can hand its address to Skia; it stays pinned
            // until Dispose.
            _pixelBufferHandle = GCHandle.Alloc(_pixelBuffer, GCHandleType.Pinned);

            InitializeOpenGL();
        }

        public override SKImage Process(Shader shader, SKImage from, SKImage to, float progress, TransitionParameter[]? parameters)
        {
            // OpenGL is used to compute the image. Why OpenGL, you may ask? Well, we could also use the CPU to do the same...
            // ...but OpenGL is built for this type of task, since it's basically just drawing one rectangle with a special texture applied (the transition effect)
            // This means that our program can use just a small amount of CPU power, but all available parallelized GPU power.

            // Apply the actual effect
            GL.ClearColor(0, 0, 0, 0);
            // Uniforms set below apply to the bound program, so Bind must come before them.
            GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);

            shader.Bind();

            GL.BindVertexArray(_VAO);

            GL.ActiveTexture(TextureUnit.Texture0);
            GL.BindTexture(TextureTarget.Texture2D, _fromTexture);

            // Texture storage is reallocated only when the image info changes; otherwise the
            // pixels are uploaded into the existing storage.
            LoadTexture(from, _fromPreviousSize != from.Info);
            _fromPreviousSize = from.Info;
            
            GL.ActiveTexture(TextureUnit.Texture1);
            GL.BindTexture(TextureTarget.Texture2D, _toTexture);

            LoadTexture(to, _toPreviousSize != to.Info);
            _toPreviousSize = to.Info;

            OpenGLShader oglShader = (OpenGLShader)shader;

            oglShader.SetUniform1f("ratio", _ratio);
            oglShader.SetUniform1f("progress", progress);

            // Sampler uniforms hold texture unit numbers, matching Texture0 and Texture1 bound
            // above.
            oglShader.SetUniform1i("from", 0);
            oglShader.SetUniform1i("to", 1);

            oglShader.SetUniform1f("_fromR", _ratio);
            oglShader.SetUniform1f("_toR", _ratio);

            if (parameters != null)
            {
                for (int i = 0; i < parameters.Length; i++)
                {
                    TransitionParameter param = parameters[i];

                    // Every parameter is sent as a float uniform.
                    oglShader.SetUniform1f(param.Name, param.Value);
                }
            }

            GL.DrawArrays(PrimitiveType.Triangles, 0, 6);

            // Retrieve the resulting image from the VRAM
            GL.ReadPixels(0, 0, _width, _height, PixelFormat.Rgba, PixelType.UnsignedByte, _pixelBuffer);

            _canvas.OnUpdate();

            // Wrap the pixel buffer in an image, which will then be returned to the caller
            return CreateImage();
        }
        
        private void InitializeOpenGL()
        {
            // Make sure all layers by the shader are blended correctly
            GL.Enable(EnableCap.Blend);
            // Color blends by source alpha, while the result's alpha is the source alpha itself.
            GL.BlendFuncSeparate(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha, BlendingFactorSrc.One, BlendingFactorDest.Zero);

            // Our rendering canvas is just an rectangle; let it stretch over the whole image
            GL.Viewport(0, 0, _width, _height);

            // The VAO records the buffer and attribute layout below, so Process only needs to bind
            // _VAO.
            _VAO = GL.GenVertexArray();
            // From now on, we're able to refer to this VAO with _VAO
            GL.BindVertexArray(_VAO);

            // Generate a new buffer
            _VBO = GL.GenBuffer();
            // Select the newly created buffer, so that our OpenGL context knows what to refer when we're using the ArrayBuffer target
            GL.BindBuffer(BufferTarget.ArrayBuffer, _VBO);
            // Let it contain the vertices of our working canvas, the rectangle
            GL.BufferData(BufferTarget.ArrayBuffer, vertices.Length * sizeof(float), vertices, BufferUsageHint.StaticDraw);

            // Describe the vertex layout: two floats per vertex at attribute location 0
            GL.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, 0, 0);
            // Location 0 matches "layout (location = 0)" on position in the vertex shader.
            GL.EnableVertexAttribArray(0);

            // Notice that we're currently working on TextureUnit0, aka `from`
            _fromTexture = GL.GenTexture();
            GL.ActiveTexture(TextureUnit.Texture0);
            GL.BindTexture(TextureTarget.Texture2D, _fromTexture);

            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);

            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);

            // Specifically recognize TextureUnit1, aka `to`.
            _toTexture = GL.GenTexture();
            GL.ActiveTexture(TextureUnit.Texture1);
            GL.BindTexture(TextureTarget.Texture2D, _toTexture);

            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);

            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
        }

        /// <summary>
        /// Assumes the image's pixels are 8-bit RGBA; other Skia color types would be uploaded with
        /// the wrong byte order.
        /// </summary>
        private void LoadTexture(SKImage texture, bool sizeChanged = false)
        {
            SKPixmap? pixmap = texture.PeekPixels();

            // PeekPixels gives null when the pixels are not directly readable on the CPU, so a
            // separate path reads them.
            if (pixmap == null)
            {
                LoadTextureSkiaBugWorkaround(texture, sizeChanged);
                return;
            }

            if (sizeChanged)
            {
                GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, texture.Width, texture.Height, 0, PixelFormat.Rgba, PixelType.UnsignedByte, pixmap.GetPixels());
            }
            else
            {
                GL.TexSubImage2D(TextureTarget.Texture2D, 0, 0, 0, texture.Width, texture.Height, PixelFormat.Rgba, PixelType.UnsignedByte, pixmap.GetPixels());
            }
        }

        private SKImage CreateImage()
        {
            // The SKData wraps the pinned buffer's address without taking ownership of it.
            SKData data = SKData.Create(_pixelBufferHandle.AddrOfPinnedObject(), _pixelBuffer.Length);

            return SKImage.FromPixels(new SKImageInfo(_width, _height, SKColorType.Rgba8888), data);
        }

        public void Dispose()
        {
            // After this the buffer can move, so images returned by Process must no longer be
            // used.
            _pixelBufferHandle.Free();
            GL.DeleteVertexArray(_VAO);
            GL.DeleteBuffer(_VBO);
            GL.DeleteTexture(_fromTexture);
            GL.DeleteTexture(_toTexture);
        }
    }
}
