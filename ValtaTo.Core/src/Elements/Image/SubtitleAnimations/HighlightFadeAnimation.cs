/*
 * Quadratic ease-out of the base progress, 1 − (1 − p)²: p = 0.5 gives 0.75, and idle gives 1.
 */
namespace ValtaTo.Core.Elements.Image.SubtitleAnimations;

public class HighlightFadeAnimation : SubtitleAnimationBase
{
    public HighlightFadeAnimation(int durationMs) : base(durationMs) { }

    public override float Value
    {
        get
        {
            if (!IsAnimating) return 1f;
            float t = Progress;
            return 1f - (1f - t) * (1f - t);
        }
    }
}
