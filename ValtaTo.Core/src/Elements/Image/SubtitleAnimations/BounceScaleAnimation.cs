/*
 * Scale factor for a subtitle entry. While running it is 1 + Amplitude × (1 − elastic ease-out of
 * the base progress); when idle it is exactly 1.
 */
using ValtaTo.Core.Animations;

namespace ValtaTo.Core.Elements.Image.SubtitleAnimations;

public class BounceScaleAnimation : SubtitleAnimationBase
{
    public float Amplitude { get; }

    public BounceScaleAnimation(int durationMs, float amplitude) : base(durationMs)
    {
        Amplitude = amplitude;
    }

    public override float Value
    {
        get
        {
            if (!IsAnimating) return 1f;
            float t = TimeFunctions.EaseOutElastic(Progress);
            return 1f + Amplitude * (1f - t);
        }
    }
}
