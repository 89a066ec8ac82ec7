using ValtaTo.Core.Tools.Image;
using SkiaSharp;

namespace ValtaTo.Core.Tools;

/// <summary>
/// Crop is applied before zoom, so zoom percentages refer to the already cropped rectangle.
/// </summary>
public interface ICroppable
{
    /// <summary>
    /// Gets or sets a nullable <see cref="CropTool"/> which is used by this instance.
    /// </summary>
    CropTool? CropTool { get; set; }
    
    /// <summary>
    /// Gets or sets a nullable <see cref="ZoomTool"/> which is used by this instance.
    /// </summary>
    ZoomTool? ZoomTool { get; set; }
    
    /// <summary>
    /// Gets the actual area of the frame which should be taken into account based on current crop and/or zoom configuration.
    /// </summary>
    /// <param name="frameBounds">Bounds of the viewport</param>
    public SKRect CropArea(SKRect frameBounds)
    {
        if (CropTool != null)
        {
            // Crop replaces the frame bounds entirely with a rectangle measured from the origin.
            frameBounds = CropTool.Apply(frameBounds);
        }

        if (ZoomTool != null)
        {
            // Zoom offsets from the current rectangle's left and top, so it stays inside the crop
            // region.
            frameBounds = ZoomTool.Apply(frameBounds);
        }

        return frameBounds;
    }
}
