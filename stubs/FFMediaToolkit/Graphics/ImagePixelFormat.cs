// Stand-in for the FFMediaToolkit package: pixel formats of decoded and encoded images.
using FFmpeg.AutoGen;

namespace FFMediaToolkit.Graphics;

/// <summary>
/// Pixel layouts of image buffers; each value is the FFmpeg pixel format it names.
/// </summary>
public enum ImagePixelFormat
{
    /// <summary>Four bytes per pixel in the order R, G, B, A.</summary>
    Rgba32 = AVPixelFormat.AV_PIX_FMT_RGBA,
}
