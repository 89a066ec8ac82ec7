/*
 * Base for elements that draw a bitmap frame through one cached SKPaint. Subclasses pass a frame
 * to Draw, which builds the paint on first use and reuses it afterwards. Draw then rotates the
 * canvas, optionally keys the frame through the green-screen tool, flips, crops the source, and
 * scales it into the Transform rectangle. UpdatePaint rebuilds opacity and filters on that shared
 * paint, so subclasses must call it after changing Opacity or filters for the change to appear.
 */
using ValtaTo.Core.Filters;
using ValtaTo.Core.Tools;
using ValtaTo.Core.Tools.Image;
using SkiaSharp;

namespace ValtaTo.Core.Elements.Image;

public abstract class CommonImageElement : ImageElement, IImageFilterable, ITransformable, ICroppable, IFlippable, IUsesResource
{
   public Transform Transform { get; set; }

   public CropTool? CropTool { get; set; }

   public GreenScreenTool? GreenScreenTool { get; set; }

   public ZoomTool? ZoomTool { get; set; }

   public FlipTool? FlipTool { get; set; }

   public IList<ImageFilter>? Filters { get; set; }

   public string ResourceId { get; set; }

   public float Opacity { get; set; } = 1.0f;

   private SKPaint? _paint;

   protected CommonImageElement(string layerId, long from, long to) : base(layerId, from, to)
   {
   }

   protected void Draw(SKCanvas canvas, SKImage frame)
   {
      // For performance reasons, since the paint is always identical, create it once and reuse it.
      if (_paint == null)
      {
         // The paint must exist before UpdatePaint runs, because UpdatePaint returns early while
         // the field is still null.
         _paint = new SKPaint();
         UpdatePaint();

         _paint.IsAntialias = true;
         _paint.FilterQuality = SKFilterQuality.High;
      }

      if (Transform.Rotation != 0)
      {
         canvas.RotateDegrees(Transform.Rotation, Transform.RotationPivotX, Transform.RotationPivotY);
      }
      
      if (GreenScreenTool is not null)
      {
         // The keyed result replaces the frame, so cropping and drawing below use its size, not
         // the original's.
         frame = GreenScreenTool.Apply(frame);
      }

      FlipTool?.ApplyFlipMatrices(canvas, Transform);

      // The crop is taken from the full frame bounds and becomes the source rectangle, while the
      // Transform rectangle is the destination, so the cropped part is stretched to
      // Transform.Width by Transform.Height.
      var cropArea = ((ICroppable)this).CropArea(SKRect.Create(0, 0, frame.Width, frame.Height));
      
      canvas.DrawImage(frame, cropArea, SKRect.Create(Transform.X, Transform.Y, Transform.Width, Transform.Height), _paint);
   }

   protected void UpdatePaint()
   {
      if (_paint is null)
      {
         return;
      }

      // Alpha is scaled and truncated, so an Opacity of 0.5 gives (byte)127.5, which is 127.
      if (Opacity < 1.0f)
      {
         _paint.Color = _paint.Color.WithAlpha((byte)(255 * Opacity));
      }

      // Old native filter objects are disposed before the filters are applied again, so that
      // repeated updates do not pile up unreleased SkiaSharp objects.
      if (_paint.ColorFilter != null)
      {
         _paint.ColorFilter.Dispose();
         _paint.ColorFilter = null;
      }

      if (_paint.ImageFilter != null)
      {
         _paint.ImageFilter.Dispose();
         _paint.ImageFilter = null;
      }

      ((IImageFilterable)this).ApplyFilters(_paint);
   }
}
