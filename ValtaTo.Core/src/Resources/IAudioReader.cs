namespace ValtaTo.Core.Resources;

/// <summary>
/// Reads one frame of audio at a time from an audio resource; the caller disposes it.
/// </summary>
public interface IAudioReader : IDisposable
{
    /// <summary>
    /// Returns the frame starting at the timestamp, or an uninitialized frame when nothing is left.
    /// </summary>
    AudioFrame Read(TimeSpan timestamp);
}
