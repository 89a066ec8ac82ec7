using SkiaSharp;
using ValtaTo.Core.Configuration;

namespace ValtaTo.Core.Elements;

/// <summary>
/// Visual element drawn onto a shared canvas each frame, unlike AudioElement, which returns an
/// audio frame.
/// </summary>
public abstract class ImageElement : Element
{
    public ImageElement(string layerId, long from, long to) : base(layerId, from, to)
    {
    }

    /// <summary>
    /// Renders the element.
    /// </summary>
    /// <param name="context">Session context.</param>
    /// <param name="canvas">Where to draw the element.</param>
    /// <param name="timestamp">How much time has passed since the element was created.</param>
    /// <param name="deltaTime">How much time has passed since previous frame.</param>
    public abstract void Process(Context context, SKCanvas canvas, TimeSpan timestamp, TimeSpan deltaTime);
}
