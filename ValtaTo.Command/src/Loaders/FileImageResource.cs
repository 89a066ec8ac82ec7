using SkiaSharp;
using ValtaTo.Core.Resources;

namespace ValtaTo.Command.Loaders;

/// <summary>
/// Image resource holding an already decoded image, which it owns and disposes.
/// </summary>
public class FileImageResource : ImageResource
{
    public override SKImage? Image { get; protected set; }

    public FileImageResource(string id, SKImage image) : base(id)
    {
        Image = image;
    }

    public override void Dispose()
    {
        Image?.Dispose();
    }
}
