using System.Diagnostics.CodeAnalysis;
using SkiaSharp;

namespace ValtaTo.Core.Tools.Image;

/// <summary>
/// All four values are percentages of the frame, not pixels.
/// </summary>
[SuppressMessage("ReSharper", "ConvertToPrimaryConstructor")]
public class CropTool: ITool
{
    
    /// <summary>
    /// X position of the crop area, in percentages of Width of the frame where 0 is left and 100 is right.
    /// </summary>
    public float X { get; set; }
    
    /// <summary>
    /// Y position of the crop area, in percentages of Height of the frame where 0 is top and 100 is bottom.
    /// </summary>
    public float Y { get; set; }

    /// <summary>
    /// Width of the crop area, in percentages of Width of the frame where 0 is 0% of original and 100 is 100% of original.
    /// </summary>
    public float Width { get; set; }
    
    /// <summary>
    /// Height of the crop area, in percentages of Height of the frame where 0 is 0% of original and 100 is 100% of original.
    /// </summary>
    public float Height { get; set; }

    public CropTool(float x, float y, float width, float height)
    {
        X = x;
        Y = y;
        Width = width;
        Height = height;
    }

    /// <summary>
    /// Applies the current crop configuration on the provided frame.
    /// </summary>
    /// <param name="frameBounds">Bounds of the viewport</param>
    public virtual SKRect Apply(SKRect frameBounds)
    {
        // Offsets are measured from zero, not from frameBounds.Left or Top, so a frame not at the
        // origin is ignored here.
        var x = ConvertFromPercentages(frameBounds.Width, X);
        var y = ConvertFromPercentages(frameBounds.Height, Y);
        var w = ConvertFromPercentages(frameBounds.Width, Width);
        var h = ConvertFromPercentages(frameBounds.Height, Height);

        // No clamping is done; values above 100 or below 0 give a rectangle outside the frame.
        return SKRect.Create(x, y, w, h);
    }

    /// <summary>
    /// Rounds to whole pixels; 33.3 percent of 1920 is 639.36, which becomes 639.
    /// </summary>
    protected static float ConvertFromPercentages(float absoluteValue, float percentage)
    {
        return MathF.Round(absoluteValue * (percentage / 100));
    }
}
