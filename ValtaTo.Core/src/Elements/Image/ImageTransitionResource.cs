/*
 * Supplies a transition frame made of an image resource: it wraps a positioned image element that
 * carries this object's filters, crop, zoom, flip, green-screen settings and opacity, draws it on
 * the shared canvas, and returns the context's current snapshot. The element is disposed together
 * with this resource.
 */
using ValtaTo.Core.Configuration;
using SkiaSharp;
using ValtaTo.Core.Filters;
using ValtaTo.Core.Tools;
using ValtaTo.Core.Tools.Image;

namespace ValtaTo.Core.Elements.Image;

public class ImageTransitionResource : TransitionResource, IUsesResource, IImageFilterable, ITransformable, ICroppable
{
    private PositionedImageElement _imageElement;

    public string ResourceId { get; set; }
    public IList<ImageFilter> Filters { get; set; }
    public Transform Transform { get; set; }
    public CropTool CropTool { get; set; }
    public ZoomTool ZoomTool { get; set; }
    public FlipTool FlipTool { get; set; }
    public GreenScreenTool GreenScreenTool { get; set; }
    public float Opacity { get; set; }
    
    public ImageTransitionResource(string resourceId)
    {
        ResourceId = resourceId;
    }

    public override SKImage GetImage(Context context, SKCanvas canvas, TimeSpan currentTimestamp, TimeSpan deltaTime)
    {
        // Settings are copied into the element only on the first call, so setting ResourceId,
        // Transform or any tool afterwards has no effect on the element already built.
        _imageElement ??= new PositionedImageElement("", ResourceId, 0, 0, Transform)
        {
            Filters = Filters,
            CropTool = CropTool,
            ZoomTool = ZoomTool,
            FlipTool = FlipTool,
            Opacity = Opacity,
            GreenScreenTool = GreenScreenTool
        };
        _imageElement.Process(context, canvas, currentTimestamp, deltaTime);
        // Clears any transform left from drawing, so later drawing on the shared canvas starts
        // unrotated.
        canvas.ResetMatrix();
        return context.CurrentSnapshot();
    }

    public override void Dispose()
    {
        _imageElement?.Dispose();
    }
}
