/*
 * Plays a video resource as an image element, keeping its own playback clock apart from the
 * timeline timestamp. Each Process call picks the frame at _startFrom + elapsed × _playbackSpeed
 * from the override resource, or else from the resource manager. It then advances the clock by the
 * delta. If a frame came back, it advances the animation, applies its values, draws the frame
 * through CommonImageElement, and disposes it.
 */
using ValtaTo.Core.Configuration;
using ValtaTo.Core.Resources;
using SkiaSharp;
using ValtaTo.Core.Animations;
using ValtaTo.Core.Elements.Image;
using ValtaTo.Core.Filters;
using ValtaTo.Core.Filters.Image;
using ValtaTo.Core.Tools.Image;

namespace ValtaTo.Core.Elements.Video;

public class VideoTrackElement : CommonImageElement, IAnimatable
{
   private readonly TimeSpan _startFrom;
   /// <summary>
   /// Time elapsed since this element started playing, advanced by deltaTime on every Process call.
   /// </summary>
   private TimeSpan _currentTimestamp;
   private readonly float _playbackSpeed;
   /// <summary>
   /// When set, frames come from this resource, and ResourceId is not looked up.
   /// </summary>
   private readonly VideoResource? _overrideResource;

   public Animation? Animation { get; set; }

   public VideoTrackElement(string layerId, string resourceId, long from, long to, long startFrom = 0, float playbackSpeed = 1.0f, VideoResource? overrideResource = null) : base(layerId, from, to)
   {
      _startFrom = TimeSpan.FromMilliseconds(startFrom);
      _currentTimestamp = TimeSpan.FromMilliseconds(0);
      _playbackSpeed = playbackSpeed;
      _overrideResource = overrideResource;
      ResourceId = resourceId;
   }

   public override void Process(Context context, SKCanvas canvas, TimeSpan timestamp, TimeSpan deltaTime)
   {
      var source = _overrideResource ?? context.ResourceManager.Get<VideoResource>(ResourceId);
      // With startFrom 2000 ms, 1 s elapsed and speed 2, the frame at 2 s + 2 s = 4 s is
      // requested. The clock is advanced only after the lookup, so the first frame is taken at
      // _startFrom.
      var image = source.GetFrame(_startFrom + (_currentTimestamp * _playbackSpeed));
      // The clock moves on even when no frame is returned, so playback keeps its timing past gaps.
      _currentTimestamp += deltaTime;

      if (image == null)
      {
         // Without a frame the animation is not advanced either, so animated properties pause
         // until frames return.
         return;
      }

      if (Animation is not null)
      {
         Animation.Animate(deltaTime);
         UpdatePropertiesAfterAnimation();
      }

      Draw(canvas, image);

      // The frame is disposed right after drawing, since each Process call asks for a new one.
      image.Dispose();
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

      // Only opacity and hue changes touch the cached paint, so only they trigger UpdatePaint.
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

      if (HueFilter.HasAnimation(Animation))
      {
         ((IImageFilterable)this).GetOrCreateFilter<HueFilter>().Animate(Animation);
         paintNeedsUpdate = true;
      }

      if (ZoomTool.HasAnimation(Animation))
      {
         // The zoom tool is created the first time the animation drives zoom, and is then reused.
         ZoomTool ??= new ZoomTool();
         ZoomTool.Animate(Animation);
      }

      if (paintNeedsUpdate)
      {
         UpdatePaint();
      }
   }
}
