namespace ValtaTo.Core.Elements.Image;

/// <summary>
/// How a subtitles element marks the word being spoken.
/// </summary>
public enum HighlightMode
{
    None,
    Simple,
    Advanced,
    Pop
}
