using ValtaTo.Core.Resources;

namespace ValtaTo.Core.Filters;

public abstract class AudioFilter : Filter
{
    public abstract void Apply(AudioFrame frame);

    // Stream-clocked audio filters need the frame's position in the source timeline.
    // Such filters opt in below and receive it through the overload that takes it.
    public virtual bool IsSourceTimed => false;

    /// <summary>
    /// Default ignores the timing and defers to the plain overload, so untimed filters override
    /// only that one.
    /// </summary>
    public virtual void Apply(AudioFrame frame, TimeSpan sourceTimestamp, int sampleRate) => Apply(frame);
}
