/*
 * Wraps a font description with an optional custom typeface; disposing the resource also disposes
 * that typeface when one was given, then runs the base disposal.
 */
using ValtaTo.Core.Configuration;
using SkiaSharp;

namespace ValtaTo.Core.Resources;

public class FontResource : Resource
{
    public FontDescription FontDescription { get; }
    public SKTypeface? Typeface { get; }

    public bool HasCustomTypeface => Typeface != null;

    public FontResource(string id, FontDescription description, SKTypeface? typeface = null) : base(id)
    {
        FontDescription = description;
        Typeface = typeface;
    }


    public override void Dispose()
    {
        Typeface?.Dispose();

        base.Dispose();
    }
}
