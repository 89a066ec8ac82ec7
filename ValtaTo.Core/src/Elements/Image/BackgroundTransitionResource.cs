/*
 * Supplies a transition frame made of a plain background: it builds a positioned background
 * element from the constructor's opacity, corner radius and colour, lets it draw on the shared
 * canvas, and returns the context's current snapshot.
 */
using ValtaTo.Core.Configuration;
using ValtaTo.Core.Resources;
using SkiaSharp;

namespace ValtaTo.Core.Elements.Image;

public class BackgroundTransitionResource : TransitionResource
{
    private PositionedBackgroundElement _background;
    private SKColor _color;
    private float _opacity;
    private float _cornerRadius;
    public Transform Transform { get; set; }

    public BackgroundTransitionResource(float opacity, float cornerRadius, SKColor color)
    {
        _opacity = opacity;
        _cornerRadius = cornerRadius;
        _color = color;
    }

    public override SKImage GetImage(Context context, SKCanvas canvas, TimeSpan currentTimestamp, TimeSpan deltaTime)
    {
        // The element is created once, on the first call, so Transform must be set before then.
        _background ??= new PositionedBackgroundElement("", 0, 0, _opacity, _cornerRadius, _color, Transform);
        _background.Process(context, canvas, currentTimestamp, deltaTime);
        // Clears any transform left from drawing, so later drawing on the shared canvas starts
        // unrotated.
        canvas.ResetMatrix();
        return context.CurrentSnapshot();
    }

    public override void Dispose()
    {
        _background?.Dispose();
    }
}
