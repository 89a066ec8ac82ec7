namespace ValtaTo.Core.Tools.Image;

/// <summary>
/// Axis or axes a <see cref="FlipTool"/> mirrors about.
/// </summary>
public enum FlipDirection
{
    Horizontal,
    Vertical,
    HorizontalVertical
}
