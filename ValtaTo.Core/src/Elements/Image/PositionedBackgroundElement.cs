/*
 * Draws a filled, optionally rounded and rotated rectangle in one colour, placed by a Transform.
 * On each Process call the optional animation is advanced by the frame delta first, and its
 * current values are copied into the transform, opacity and corner radius. After that a fresh
 * paint and rounded rectangle are built from those values and drawn, so animated changes show in
 * the same frame.
 */
using ValtaTo.Core.Animations;
using ValtaTo.Core.Configuration;
using SkiaSharp;

namespace ValtaTo.Core.Elements.Image;

public class PositionedBackgroundElement : ImageElement, ITransformable, IAnimatable
{
    public Animation? Animation { get; set; }

    public Transform Transform { get; set; }

    private SKColor _color;
    private float _opacity;
    private float _cornerRadius;

    public PositionedBackgroundElement(string layerId, long from, long to, float opacity, float cornerRadius, SKColor color, Transform transform) : base(layerId, from, to)
    {
        _opacity = opacity;
        _cornerRadius = cornerRadius;
        _color = color;
        Transform = transform;
    }

    public override void Process(Context context, SKCanvas canvas, TimeSpan timestamp, TimeSpan deltaTime)
    {
        if (Animation is not null)
        {
            Animation.Animate(deltaTime);
            UpdatePropertiesAfterAnimation();
        }

        // The paint is created per frame, so opacity changes from the animation take effect right
        // away. An opacity of 0.25 gives alpha (byte)63.75, which is 63. At 1 or above, the
        // colour's own alpha is kept.
        using var paint = new SKPaint{Style = SKPaintStyle.Fill, Color = _opacity < 1 ? _color.WithAlpha((byte)(255 * _opacity)) : _color};

        if (Transform.Rotation != 0)
        {
           canvas.RotateDegrees(Transform.Rotation, Transform.RotationPivotX, Transform.RotationPivotY);
        }

        // A corner radius of 0 yields a plain rectangle.
        using var rect = new SKRoundRect(SKRect.Create(Transform.X, Transform.Y, Transform.Width, Transform.Height), _cornerRadius);
        canvas.DrawRoundRect(rect, paint);
    }

    /// <summary>
    /// Called after the animation has changed some parameters,
    /// which happens in every frame that the animation processed.
    /// </summary>
    public void UpdatePropertiesAfterAnimation()
    {
       // Only parameters the animation defines are copied, and every other value keeps its last
       // setting.
       if (Animation is null)
       {
          return;
       }

       if (Animation.HasParameter("x"))
       {
          // Position and size are truncated to whole pixels, so an animated x of 12.9 becomes 12.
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
          _opacity = Animation.GetParameterValue("opacity");
       }
       
       if (Animation.HasParameter("cornerRadius"))
       {
          _cornerRadius = Animation.GetParameterValue("cornerRadius");
       }

       if (Animation.HasParameter("rotation"))
       {
          Transform.Rotation = Animation.GetParameterValue("rotation");
       }
    }
}
