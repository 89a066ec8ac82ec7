// Stand-in for the FFMediaToolkit package: options of MediaFile.Open.
using FFMediaToolkit.Graphics;

namespace FFMediaToolkit.Decoding;

/// <summary>
/// What <see cref="MediaFile.Open"/> loads and how decoded frames are converted.
/// </summary>
public class MediaOptions
{
    /// <summary>The streams to open.</summary>
    public MediaMode StreamsToLoad { get; set; } = MediaMode.Video;

    /// <summary>The pixel format that video frames are converted into.</summary>
    public ImagePixelFormat VideoPixelFormat { get; set; } = ImagePixelFormat.Rgba32;
}
