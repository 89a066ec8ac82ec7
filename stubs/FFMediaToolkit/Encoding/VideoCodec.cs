// Stand-in for the FFMediaToolkit package: video codecs of the encoder.
namespace FFMediaToolkit.Encoding;

/// <summary>
/// Video codecs that <see cref="MediaBuilder"/> encodes with.
/// </summary>
public enum VideoCodec
{
    /// <summary>H.264, encoded by libx264.</summary>
    H264,
}
