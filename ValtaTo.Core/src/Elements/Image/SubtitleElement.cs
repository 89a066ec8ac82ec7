/*
 * Holds option records for subtitle rendering, one for the drop shadow and one for the reveal
 * animation. Both use init-time defaults, so an empty instance means a black shadow with no blur
 * or offset, and no animation with 300 ms and 0.3 bounce preset.
 */
using ValtaTo.Core.Animations;
using ValtaTo.Core.Configuration;
using ValtaTo.Core.Filters;
using ValtaTo.Core.Resources;
using SkiaSharp;

namespace ValtaTo.Core.Elements.Image
{
    /// <summary>
    /// Shadow configuration for subtitles
    /// </summary>
    public record SubtitleShadowOptions
    {
        public SKColor Color { get; set; } = SKColors.Black;
        public float Blur { get; set; } = 0f;
        public float OffsetX { get; set; } = 0f;
        public float OffsetY { get; set; } = 0f;
    }

    /// <summary>
    /// Animation configuration for subtitle display
    /// </summary>
    public record SubtitleAnimationOptions
    {
        public SubtitleAnimationStyle Style { get; set; } = SubtitleAnimationStyle.None;
        public int DurationMs { get; set; } = 300;
        public float BounceAmplitude { get; set; } = 0.3f;
    }
}
