using ValtaTo.Core.Tools.Image;

namespace ValtaTo.Core.Tools;

/// <summary>
/// Marks something that can be mirrored by a <see cref="FlipTool"/>; null means no flip.
/// </summary>
public interface IFlippable
{
    FlipTool? FlipTool { get; set; }
}
