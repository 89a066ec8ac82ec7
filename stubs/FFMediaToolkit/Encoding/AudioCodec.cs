// Stand-in for the FFMediaToolkit package: audio codecs of the encoder.
namespace FFMediaToolkit.Encoding;

/// <summary>
/// Audio codecs that <see cref="MediaBuilder"/> encodes with.
/// </summary>
public enum AudioCodec
{
    /// <summary>AAC, encoded by FFmpeg's own aac encoder.</summary>
    AAC,
}
