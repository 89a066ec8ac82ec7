namespace ValtaTo.Core.Platforms.Ffmpeg;

/// <summary>
/// Outcome of probing a file: no audio stream, audio that can't be decoded here, or audio that
/// streams.
/// </summary>
public enum AudioProbeResult
{
    NoAudio,
    Unsupported,
    Streamable
}
