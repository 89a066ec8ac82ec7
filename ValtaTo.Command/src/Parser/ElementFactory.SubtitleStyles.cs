/*
 * Turns subtitle style fields of a dynamic JSON element into a shadow setting, a highlight mode
 * and animation options, filling in defaults for any field that is absent.
 */
using ValtaTo.Core.Elements;
using ValtaTo.Core.Elements.Image;
using SkiaSharp;

namespace ValtaTo.Command.Parser;

public partial class ElementFactory
{
    private static SubtitleShadowOptions? ParseSubtitleShadow(dynamic jsonElement)
    {
        // A missing or null shadowColor means no shadow at all, and any blur or offset fields are
        // then ignored.
        if (jsonElement.shadowColor?.Value == null) {
            return null;
        }

        return new SubtitleShadowOptions
        {
            Color = SKColor.Parse((string)jsonElement.shadowColor),
            Blur = (float)(jsonElement.shadowBlur?.Value ?? 0),
            OffsetX = (float)(jsonElement.shadowOffsetX?.Value ?? 0),
            OffsetY = (float)(jsonElement.shadowOffsetY?.Value ?? 0),
        };
    }

    private HighlightMode ParseHighlightMode(dynamic jsonElement)
    {
        // Matching is exact and case-sensitive, so a missing, misspelled or differently cased
        // value such as "Pop" falls back to None.
        return (string)(jsonElement.highlightMode?.Value ?? "none") switch {
            "simple" => HighlightMode.Simple,
            "advanced" => HighlightMode.Advanced,
            "pop" => HighlightMode.Pop,
            _ => HighlightMode.None
        };
    }

    private static SubtitleAnimationOptions ParseSubtitleAnimation(dynamic jsonElement)
    {
        SubtitleAnimationStyle style = (string)(jsonElement.subtitleAnimation?.Value ?? "none") switch {
            "bounce" => SubtitleAnimationStyle.Bounce,
            "bounceSlide" => SubtitleAnimationStyle.BounceSlide,
            "highlightFade" => SubtitleAnimationStyle.HighlightFade,
            _ => SubtitleAnimationStyle.None
        };

        // When these fields are absent, the duration defaults to 300 ms and the bounce amplitude
        // to 0.3.
        return new SubtitleAnimationOptions {
            Style = style,
            DurationMs = (int)(jsonElement.subtitleAnimationDuration?.Value ?? 300),
            BounceAmplitude = (float)(jsonElement.subtitleAnimationAmplitude?.Value ?? 0.3f)
        };
    }
}
