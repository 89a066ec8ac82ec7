// Stand-in for the FFMediaToolkit package: settings of the audio stream of a new file.
using FFMediaToolkit.Audio;

namespace FFMediaToolkit.Encoding;

/// <summary>
/// Sample rate, channels, codec, sample format and bitrate of an encoded audio stream.
/// </summary>
public class AudioEncoderSettings
{
    public AudioEncoderSettings(int sampleRate, int channels, AudioCodec codec)
    {
        SampleRate = sampleRate;
        Channels = channels;
        Codec = codec;
    }

    /// <summary>The encoder's sample format; frames are handed in as planar floats.</summary>
    public SampleFormat SampleFormat { get; set; } = SampleFormat.SingleP;

    /// <summary>Bits per second.</summary>
    public int Bitrate { get; set; }

    /// <summary>
    /// Samples per encoded frame for codecs that take any size; AAC always uses 1024, and
    /// AddFrame takes frames of any length.
    /// </summary>
    public int SamplesPerFrame { get; set; }

    internal int SampleRate { get; }

    internal int Channels { get; }

    internal AudioCodec Codec { get; }
}
