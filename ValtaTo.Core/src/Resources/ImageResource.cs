using SkiaSharp;

namespace ValtaTo.Core.Resources;

/// <summary>
/// Base class of a resource of an Image type
/// </summary>
public abstract class ImageResource : Resource
{
    /// <summary>
    /// Image may be null while no image is available.
    /// </summary>
    public ImageResource(string id) : base(id)
    {
    }

    public abstract SKImage? Image { get; protected set; }
}
