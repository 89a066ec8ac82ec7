using ValtaTo.Core.Configuration;
using ValtaTo.Core.Resources;
using SkiaSharp;

namespace ValtaTo.Core.Elements.Image;

public class PreviousFrameTransitionResource : TransitionResource
{
    private SKImage _previousFrame;
    
    /// <summary>
    /// The first frame seen is captured once and returned for every later call, so it stays frozen
    /// for the whole transition. Each call returns a copy, which the caller disposes.
    /// </summary>
    public override SKImage GetImage(Context context, SKCanvas canvas, TimeSpan currentTimestamp, TimeSpan deltaTime)
    {
        if (_previousFrame == null)
        {
            _previousFrame = SKImage.FromPixelCopy(context.CurrentSnapshot().PeekPixels());
        }

        return SKImage.FromPixelCopy(_previousFrame.PeekPixels());
    }

    public override void Dispose()
    {
        _previousFrame?.Dispose();
    }
}
