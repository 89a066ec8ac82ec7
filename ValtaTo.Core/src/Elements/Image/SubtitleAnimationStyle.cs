namespace ValtaTo.Core.Elements.Image;

/// <summary>
/// Animation a subtitles element plays when text appears or the highlighted word changes.
/// </summary>
public enum SubtitleAnimationStyle
{
    None,
    Bounce,
    BounceSlide,
    BounceScale,
    Pop,
    HighlightFade
}
