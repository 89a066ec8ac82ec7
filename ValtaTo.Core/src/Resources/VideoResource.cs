using SkiaSharp;

namespace ValtaTo.Core.Resources;

/// <summary>
/// Base class of a resource of a video type. Provides video frames for the given timestamp.
/// </summary>
public abstract class VideoResource : Resource
{
    /// <summary>
    /// Frames are fetched by timestamp, so implementations must handle arbitrary seeks.
    /// </summary>
    public VideoResource(string id) : base(id)
    {
    }


    /// <summary>
    /// Gets a frame for a given timestamp.
    /// </summary>
    /// <param name="timestamp">Timestamp of the frame</param>
    /// <returns>A skia canvas image, which provides the frame</returns>
    public abstract SKImage GetFrame(TimeSpan timestamp);
    
    /// <summary>
    /// Creates a clone of this instance. Adds a suffix to video file being used for frames and audio.
    /// </summary>
    /// <param name="newId">Id of the created clone. Usually \{currentId\}-clone-\{suffix\}</param>
    /// <returns></returns>
    public abstract VideoResource Clone(string newId);
}
