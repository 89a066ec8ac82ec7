/*
 * Renders video frames onto one reused Skia surface: each call clears the canvas to the
 * background, lets every image element active at the timestamp draw in the returned order,
 * releases elements that end before the next frame, and returns a snapshot.
 */
using ValtaTo.Core.Configuration;
using ValtaTo.Core.Elements;
using SkiaSharp;

namespace ValtaTo.Core.Processors;

public class VideoProcessor
{
    private Context _context;

    private SKSurface _surface;
    private SKCanvas _canvas;

    public VideoProcessor(Context context)
    {
        _context = context;
        _surface = SKSurface.Create(new SKImageInfo(context.Configuration.Video.Width, context.Configuration.Video.Height, SKColorType.Rgba8888));
        _canvas = _surface.Canvas;

        _context.AddSurface(_surface);
    }

    public SKImage ProcessFrame(TimeSpan timestamp, TimeSpan deltaTime)
    {
        ResetCanvas();
        var imageElements = _context.Configuration.GetSortedElementsBetween<ImageElement>(timestamp);

        foreach (var element in imageElements)
        {
            // Resetting first stops one element's transforms from carrying over to the next
            // element.
            _canvas.ResetMatrix();
            element.Process(_context, _canvas, timestamp, deltaTime);

            if (element.HasEnded(timestamp + deltaTime))
            {
                FreeEndedElement(element);
            }
        }

        // VideoEditor disposes this snapshot once its handlers return.
        return _surface.Snapshot();
    }

    private void ResetCanvas()
    {
        _canvas.Clear(_context.Configuration.Video.Background);
    }

    private void FreeEndedElement(ImageElement element)
    {
        _context.Configuration.FreeElement(element);
        _context.ResourceManager.Unlink(element);
    }
}
