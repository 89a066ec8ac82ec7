// Stand-in for the FFMediaToolkit package: which streams MediaFile.Open loads.
namespace FFMediaToolkit.Decoding;

/// <summary>
/// Streams of a media file to open for decoding.
/// </summary>
[Flags]
public enum MediaMode
{
    /// <summary>The file's main video stream.</summary>
    Video = 1,
}
