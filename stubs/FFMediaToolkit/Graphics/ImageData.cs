// Stand-in for the FFMediaToolkit package: one image handed to a video encoder.
using FFmpeg.AutoGen;

namespace FFMediaToolkit.Graphics;

/// <summary>
/// Pixels of one image with tightly packed rows, e.g. width * 4 bytes per row for
/// <see cref="ImagePixelFormat.Rgba32"/>.
/// </summary>
public readonly ref struct ImageData
{
    public ImageData(Span<byte> data, ImagePixelFormat pixelFormat, int width, int height)
    {
        Data = data;
        PixelFormat = pixelFormat;
        Width = width;
        Height = height;
    }

    internal Span<byte> Data { get; }

    internal ImagePixelFormat PixelFormat { get; }

    internal int Width { get; }

    internal int Height { get; }

    internal int Stride => ffmpeg.av_image_get_linesize((AVPixelFormat)PixelFormat, Width, 0);
}
