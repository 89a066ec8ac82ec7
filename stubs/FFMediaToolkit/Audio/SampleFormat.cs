// Stand-in for the FFMediaToolkit package: audio sample formats.
using FFmpeg.AutoGen;

namespace FFMediaToolkit.Audio;

/// <summary>
/// Sample layouts of audio; each value is the FFmpeg sample format it names.
/// </summary>
public enum SampleFormat
{
    /// <summary>32-bit float, one plane per channel.</summary>
    SingleP = AVSampleFormat.AV_SAMPLE_FMT_FLTP,
}
