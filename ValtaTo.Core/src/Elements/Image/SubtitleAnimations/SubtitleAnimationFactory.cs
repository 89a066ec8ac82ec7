/*
 * Builds a new subtitle animation from options. The BounceScale, Pop, Bounce and BounceSlide
 * styles all give an entry BounceScaleAnimation using BounceAmplitude, and only HighlightFade
 * gives a highlight animation. Null options or any other style yield null, so callers must handle
 * having no animation.
 */
namespace ValtaTo.Core.Elements.Image.SubtitleAnimations;

public static class SubtitleAnimationFactory
{
    public static SubtitleAnimationBase? CreateEntryAnimation(SubtitleAnimationOptions? options)
    {
        if (options == null)
            return null;

        return options.Style switch
        {
            SubtitleAnimationStyle.BounceScale or SubtitleAnimationStyle.Pop or SubtitleAnimationStyle.Bounce or SubtitleAnimationStyle.BounceSlide => new BounceScaleAnimation(options.DurationMs, options.BounceAmplitude),
            _ => null
        };
    }

    public static SubtitleAnimationBase? CreateHighlightAnimation(SubtitleAnimationOptions? options)
    {
        if (options == null)
            return null;

        return options.Style switch
        {
            SubtitleAnimationStyle.HighlightFade => new HighlightFadeAnimation(options.DurationMs),
            _ => null
        };
    }
}
