/*
 * Draws a still image resource, looked up by ResourceId, through the shared CommonImageElement
 * drawing path. Each Process call first advances the optional animation and copies its values into
 * the transform, opacity, zoom tool and hue filter. It then fetches the image from the context's
 * resource manager and draws it. The cached paint is rebuilt only when opacity or the hue filter
 * changed.
 */
using ValtaTo.Core.Configuration;
using ValtaTo.Core.Resources;
using SkiaSharp;
using ValtaTo.Core.Animations;
using ValtaTo.Core.Filters;
using ValtaTo.Core.Filters.Image;
using ValtaTo.Core.Tools.Image;

namespace ValtaTo.Core.Elements.Image;

public class PositionedImageElement : CommonImageElement, IAnimatable
{
   public Animation? Animation { get; set; }
   
   public PositionedImageElement(string layerId, string resourceId, long from, long to, Transform transform) : base(layerId, from, to)
   {
      Opacity = 1.0f;
      // The transform is held by reference, so animation updates change this same Transform
      // object.
      Transform = transform;
      ResourceId = resourceId;
   }

   public override void Process(Context context, SKCanvas canvas, TimeSpan timestamp, TimeSpan deltaTime)
   {
      if (Animation is not null)
      {
         Animation.Animate(deltaTime);
         UpdatePropertiesAfterAnimation();
      }

      var source = context.ResourceManager.Get<ImageResource>(ResourceId);
      Draw(canvas, source.Image);
   }

   /// <summary>
   /// Called after the animation has changed some parameters,
   /// which happens in every frame that the animation processed.
   /// </summary>
   public void UpdatePropertiesAfterAnimation()
   {
      if (Animation is null)
      {
         return;
      }

      // Position, size and rotation are read straight from Transform in Draw, so only opacity and
      // filter changes need the cached paint rebuilt.
      var paintNeedsUpdate = false;

      if (Animation.HasParameter("x"))
      {
         Transform.X = (int)Animation.GetParameterValue("x");
      }

      if (Animation.HasParameter("y"))
      {
         Transform.Y = (int)Animation.GetParameterValue("y");
      }

      if (Animation.HasParameter("width"))
      {
         Transform.Width = (int)Animation.GetParameterValue("width");
      }

      if (Animation.HasParameter("height"))
      {
         Transform.Height = (int)Animation.GetParameterValue("height");
      }

      if (Animation.HasParameter("opacity"))
      {
         Opacity = Animation.GetParameterValue("opacity");
         paintNeedsUpdate = true;
      }

      if (Animation.HasParameter("rotation"))
      {
         Transform.Rotation = Animation.GetParameterValue("rotation");
      }

      if (ZoomTool.HasAnimation(Animation))
      {
         // The zoom tool is created on demand the first time the animation drives it, and is then
         // reused.
         ZoomTool ??= new ZoomTool();
         ZoomTool.Animate(Animation);
      }

      if (HueFilter.HasAnimation(Animation))
      {
         ((IImageFilterable)this).GetOrCreateFilter<HueFilter>().Animate(Animation);
         paintNeedsUpdate = true;
      }
      
      if (paintNeedsUpdate)
      {
         UpdatePaint();
      }
   }

   public override void Dispose()
   {
   }
}
