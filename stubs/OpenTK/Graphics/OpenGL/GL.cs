// Stand-in for OpenTK 4's GL class (OpenTK.Graphics.OpenGL): the functions ValtaTo.Core calls,
// each handed on to Silk.NET.OpenGL, loaded through GLFW when a GameWindow makes its context
// current. Calls go to whichever context is current on the calling thread.
using SilkGL = Silk.NET.OpenGL;

namespace OpenTK.Graphics.OpenGL
{
    /// <summary>
    /// Only the functions listed are offered, each cast and handed on to Silk.NET with OpenTK's
    /// signature; OpenTK's GL has many more, plus overloads that take refs, pointers and IntPtr.
    /// </summary>
    public static unsafe class GL
    {
        /// <summary>
        /// Set by the first GameWindow; before that there is no GL to call.
        /// </summary>
        private static SilkGL.GL _gl = null!;

        /// <summary>
        /// Loads the GL functions through the context loader; GL function addresses don't depend
        /// on the context, so one load serves every window.
        /// </summary>
        internal static void LoadBindings(Func<string, IntPtr> getProcAddress)
        {
            _gl ??= SilkGL.GL.GetApi(getProcAddress);
        }

        public static int CreateShader(ShaderType type) => (int)_gl.CreateShader((SilkGL.ShaderType)type);

        public static void ShaderSource(int shader, string source) => _gl.ShaderSource((uint)shader, source);

        public static void CompileShader(int shader) => _gl.CompileShader((uint)shader);

        public static string GetShaderInfoLog(int shader) => _gl.GetShaderInfoLog((uint)shader);

        public static void DeleteShader(int shader) => _gl.DeleteShader((uint)shader);

        public static void GetShader(int shader, ShaderParameter pname, out int @params) =>
            _gl.GetShader((uint)shader, (SilkGL.ShaderParameterName)pname, out @params);

        public static int CreateProgram() => (int)_gl.CreateProgram();

        public static void AttachShader(int program, int shader) => _gl.AttachShader((uint)program, (uint)shader);

        public static void DetachShader(int program, int shader) => _gl.DetachShader((uint)program, (uint)shader);

        public static void LinkProgram(int program) => _gl.LinkProgram((uint)program);

        public static void UseProgram(int program) => _gl.UseProgram((uint)program);

        public static void DeleteProgram(int program) => _gl.DeleteProgram((uint)program);

        public static int GetUniformLocation(int program, string name) => _gl.GetUniformLocation((uint)program, name);

        public static void Uniform1(int location, float v0) => _gl.Uniform1(location, v0);

        public static void Uniform1(int location, int v0) => _gl.Uniform1(location, v0);

        public static void ClearColor(float red, float green, float blue, float alpha) => _gl.ClearColor(red, green, blue, alpha);

        public static void Clear(ClearBufferMask mask) => _gl.Clear((SilkGL.ClearBufferMask)mask);

        public static void Enable(EnableCap cap) => _gl.Enable((SilkGL.EnableCap)cap);

        public static void BlendFuncSeparate(BlendingFactorSrc srcRGB, BlendingFactorDest dstRGB, BlendingFactorSrc srcAlpha, BlendingFactorDest dstAlpha)
            => _gl.BlendFuncSeparate((SilkGL.BlendingFactor)srcRGB, (SilkGL.BlendingFactor)dstRGB, (SilkGL.BlendingFactor)srcAlpha, (SilkGL.BlendingFactor)dstAlpha);

        public static void Viewport(int x, int y, int width, int height) => _gl.Viewport(x, y, (uint)width, (uint)height);

        public static int GenVertexArray() => (int)_gl.GenVertexArray();

        public static void BindVertexArray(int array) => _gl.BindVertexArray((uint)array);

        public static void DeleteVertexArray(int array) => _gl.DeleteVertexArray((uint)array);

        public static int GenBuffer() => (int)_gl.GenBuffer();

        public static void DeleteBuffer(int buffer) => _gl.DeleteBuffer((uint)buffer);

        public static void BindBuffer(BufferTarget target, int buffer) => _gl.BindBuffer((SilkGL.BufferTargetARB)target, (uint)buffer);

        public static void BufferData<T>(BufferTarget target, int size, T[] data, BufferUsageHint usage) where T : unmanaged
        {
            fixed (T* pointer = data)
            {
                _gl.BufferData((SilkGL.BufferTargetARB)target, (nuint)size, pointer, (SilkGL.BufferUsageARB)usage);
            }
        }

        /// <summary>
        /// offset is a byte offset into the buffer bound to ArrayBuffer.
        /// </summary>
        public static void VertexAttribPointer(int index, int size, VertexAttribPointerType type, bool normalized, int stride, int offset)
            => _gl.VertexAttribPointer((uint)index, size, (SilkGL.VertexAttribPointerType)type, normalized, (uint)stride, (void*)offset);

        public static void EnableVertexAttribArray(int index) => _gl.EnableVertexAttribArray((uint)index);

        public static void DrawArrays(PrimitiveType mode, int first, int count) => _gl.DrawArrays((SilkGL.PrimitiveType)mode, first, (uint)count);

        public static int GenTexture() => (int)_gl.GenTexture();

        public static void DeleteTexture(int texture) => _gl.DeleteTexture((uint)texture);

        public static void ActiveTexture(TextureUnit texture) => _gl.ActiveTexture((SilkGL.TextureUnit)texture);

        public static void BindTexture(TextureTarget target, int texture) => _gl.BindTexture((SilkGL.TextureTarget)target, (uint)texture);

        public static void TexParameter(TextureTarget target, TextureParameterName pname, int param)
            => _gl.TexParameter((SilkGL.TextureTarget)target, (SilkGL.TextureParameterName)pname, param);

        public static void TexImage2D(TextureTarget target, int level, PixelInternalFormat internalformat, int width, int height, int border, PixelFormat format, PixelType type, IntPtr pixels)
            => _gl.TexImage2D((SilkGL.TextureTarget)target, level, (SilkGL.InternalFormat)internalformat, (uint)width, (uint)height, border, (SilkGL.PixelFormat)format, (SilkGL.PixelType)type, (void*)pixels);

        public static void TexSubImage2D(TextureTarget target, int level, int xoffset, int yoffset, int width, int height, PixelFormat format, PixelType type, IntPtr pixels)
            => _gl.TexSubImage2D((SilkGL.TextureTarget)target, level, xoffset, yoffset, (uint)width, (uint)height, (SilkGL.PixelFormat)format, (SilkGL.PixelType)type, (void*)pixels);

        /// <summary>
        /// Reads the pixels of the bound read framebuffer, bottom row first, into pixels.
        /// </summary>
        public static void ReadPixels<T>(int x, int y, int width, int height, PixelFormat format, PixelType type, T[] pixels) where T : unmanaged
        {
            fixed (T* pointer = pixels)
            {
                _gl.ReadPixels(x, y, (uint)width, (uint)height, (SilkGL.PixelFormat)format, (SilkGL.PixelType)type, pointer);
            }
        }
    }
}
