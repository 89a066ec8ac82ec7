// Stand-in for OpenTK 4's OpenGL enums: the members ValtaTo.Core uses, with their GL values.
namespace OpenTK.Graphics.OpenGL
{
    /// <summary>
    /// Each enum holds only the members listed, far fewer than OpenTK's, with the same GL values
    /// OpenTK gives them.
    /// </summary>
    public enum ShaderType
    {
        FragmentShader = 0x8B30,
        VertexShader = 0x8B31,
    }

    public enum ShaderParameter
    {
        CompileStatus = 0x8B81,
    }

    [Flags]
    public enum ClearBufferMask
    {
        DepthBufferBit = 0x00000100,
        ColorBufferBit = 0x00004000,
    }

    public enum TextureUnit
    {
        Texture0 = 0x84C0,
        Texture1 = 0x84C1,
    }

    public enum TextureTarget
    {
        Texture2D = 0x0DE1,
    }

    public enum PrimitiveType
    {
        Triangles = 0x0004,
    }

    public enum PixelFormat
    {
        Rgba = 0x1908,
    }

    public enum PixelInternalFormat
    {
        Rgba = 0x1908,
    }

    public enum PixelType
    {
        UnsignedByte = 0x1401,
    }

    public enum EnableCap
    {
        Blend = 0x0BE2,
    }

    public enum BlendingFactorSrc
    {
        One = 1,
        SrcAlpha = 0x0302,
    }

    public enum BlendingFactorDest
    {
        Zero = 0,
        OneMinusSrcAlpha = 0x0303,
    }

    public enum BufferTarget
    {
        ArrayBuffer = 0x8892,
    }

    public enum BufferUsageHint
    {
        StaticDraw = 0x88E4,
    }

    public enum VertexAttribPointerType
    {
        Float = 0x1406,
    }

    public enum TextureParameterName
    {
        TextureMagFilter = 0x2800,
        TextureMinFilter = 0x2801,
        TextureWrapS = 0x2802,
        TextureWrapT = 0x2803,
    }

    public enum TextureWrapMode
    {
        ClampToEdge = 0x812F,
    }

    public enum TextureMagFilter
    {
        Linear = 0x2601,
    }

    public enum TextureMinFilter
    {
        Linear = 0x2601,
    }
}
