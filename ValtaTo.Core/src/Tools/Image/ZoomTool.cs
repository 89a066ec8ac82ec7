/*
 * An animatable crop working relative to the given rectangle, so in ICroppable.CropArea it narrows
 * the already cropped area.
 */
using ValtaTo.Core.Animations;
using SkiaSharp;
using IAnimatableFilter = ValtaTo.Core.Animations.IAnimatableFilter;

namespace ValtaTo.Core.Tools.Image;

public class ZoomTool: CropTool, IAnimatableFilter
{
    public ZoomTool(float x, float y, float width, float height) : base(x, y, width, height)
    {
    }

    /// <summary>
    /// All zeros yields an empty rectangle until Animate sets values.
    /// </summary>
    public ZoomTool() : this(0f, 0f, 0f, 0f)
    {
    }

    public override SKRect Apply(SKRect frameBounds)
    {
        // Offsets by Left and Top, unlike CropTool: bounds at 100,50 of size 800x400 with X 25, Y
        // 50, W 50, H 50 give 300,250 sized 400x200.
        var x = frameBounds.Left + ConvertFromPercentages(frameBounds.Width, X);
        var y = frameBounds.Top + ConvertFromPercentages(frameBounds.Height, Y);
        var w = ConvertFromPercentages(frameBounds.Width, Width);
        var h = ConvertFromPercentages(frameBounds.Height, Height);

        return SKRect.Create(x, y, w, h);
    }

    public static bool HasAnimation(Animation animation)
    {
        return animation.HasParameter("zoom_x") && animation.HasParameter("zoom_y") && animation.HasParameter("zoom_w") && animation.HasParameter("zoom_h");
    }

    public void Animate(Animation animation)
    {
        X = animation.GetParameterValue("zoom_x");
        Y = animation.GetParameterValue("zoom_y");
        Width = animation.GetParameterValue("zoom_w");
        Height = animation.GetParameterValue("zoom_h");
    }

}
