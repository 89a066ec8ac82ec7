namespace ValtaTo.Core.Resources;

/// <summary>
/// Base class of a resource of an audio type
/// </summary>
public abstract class AudioResource : Resource
{
    /// <summary>
    /// Each reader is a new instance created per call, which the caller disposes.
    /// </summary>
    public AudioResource(string id) : base(id)
    {
    }


    /// <summary>
    /// Creates a new instance of the abstract audio reader.
    /// </summary>
    /// <returns>An instance of the abstract audio reader</returns>
    public abstract IAudioReader CreateReader();
}
