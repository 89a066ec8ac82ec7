/*
 * Checks keyframe animation from the outside. An Animation of a given duration is advanced by
 * elapsed time and drives a named AnimationCurve. A curve blends between the keyframes on either
 * side of a position through an easing function. Easing functions are looked up by name, and the
 * cubic Bézier and elastic easings are checked on their own. Each test builds its own objects, and
 * no state is shared between tests.
 */
using ValtaTo.Core.Animations;
using Xunit;

namespace ValtaTo.Core.Tests;

public class AnimationCurveTests
{
    [Fact]
    public void Animation_StepsCurveByElapsedShareOfDuration()
    {
        var animation = new Animation(1000);
        // Curve "x" runs linearly from 0 at position 0 to 100 at position 1, so the asserted value
        // is 100 times the position the curve was last evaluated at.
        animation.SetCurve("x", new AnimationCurve(new List<Keyframe> { new(0, 0), new(1, 100) }, TimeFunctions.FindByName("linear")!));

        animation.Animate(TimeSpan.FromMilliseconds(250));
        animation.Animate(TimeSpan.FromMilliseconds(250));

        Assert.Equal(25f, animation.GetParameterValue("x"), 3);
    }

    [Fact]
    public void Evaluate_InterpolatesBetweenSurroundingKeyframesThroughTimeFunction()
    {
        // Out of order on purpose: the parser appends its time-0 keyframe last.
        var keyframes = new List<Keyframe> { new(0.6f, 50), new(1f, 100), new(0.2f, 10) };
        // easeInQuad squares its input, as the lookup test shows with 0.5 giving 0.25. The
        // keyframes are not sorted, so Evaluate has to find the surrounding pair whatever their
        // order in the list.
        var curve = new AnimationCurve(keyframes, TimeFunctions.FindByName("easeInQuad")!);

        // Before the first keyframe at 0.2, the value holds at that keyframe's 10 instead of
        // extrapolating.
        curve.Evaluate(0.1f);
        Assert.Equal(10f, curve.Value, 3);

        // Halfway between 0.2 and 0.6 is eased to 0.25 of the way from 10 to 50.
        curve.Evaluate(0.4f);
        Assert.Equal(20f, curve.Value, 3);

        // 0.8 is halfway from 0.6 to 1, which is eased to 0.25, giving 50 + 0.25 × 50 = 62.5.
        curve.Evaluate(0.8f);
        Assert.Equal(62.5f, curve.Value, 3);

        // Past the last keyframe the value clamps to its 100.
        curve.Evaluate(1.2f);
        Assert.Equal(100f, curve.Value, 3);
    }

    [Fact]
    public void FindByName_KnowsEveryFamilyInBothSpellingsAndNullForUnknown()
    {
        // An unknown name and a null name both return null rather than throwing.
        Assert.Null(TimeFunctions.FindByName("easeInWobble"));
        Assert.Null(TimeFunctions.FindByName(null));

        foreach (var family in new[] { "Sine", "Quad", "Cubic", "Quart", "Quint", "Expo", "Circ", "Back", "Elastic", "Bounce" })
        {
            // Each family must resolve in camelCase "easeIn" form, in lower-case hyphenated
            // "ease-out-" form and as "easeInOut", and every function must map 0 to 0 and 1 to 1.
            foreach (var name in new[] { $"easeIn{family}", $"ease-out-{family.ToLowerInvariant()}", $"easeInOut{family}" })
            {
                var function = TimeFunctions.FindByName(name);
                Assert.NotNull(function);
                Assert.Equal(0f, function(0f), 3);
                Assert.Equal(1f, function(1f), 3);
            }
        }

        Assert.Equal(0.25f, TimeFunctions.FindByName("easeInQuad")!(0.5f), 3);
        // The out form mirrors the in form, so at 0.5 it gives 1 − 0.25.
        Assert.Equal(0.75f, TimeFunctions.FindByName("ease-out-quad")!(0.5f), 3);
    }

    [Fact]
    public void CubicBezier_RunsFromZeroToOneAndRisesMonotonically()
    {
        Assert.Equal(0f, TimeFunctions.CubicBezier(0.42f, 0f, 0.58f, 1f, 0f), 3);
        Assert.Equal(1f, TimeFunctions.CubicBezier(0.42f, 0f, 0.58f, 1f, 1f), 3);
        // The control values 0.42, 0, 0.58, 1 make a curve symmetric about its middle, so the test
        // expects 0.5 to map to 0.5.
        Assert.Equal(0.5f, TimeFunctions.CubicBezier(0.42f, 0f, 0.58f, 1f, 0.5f), 3);

        float previous = 0f;
        // Every step must be strictly greater than the one before, so any flat or falling stretch
        // fails the test.
        for (float t = 0.05f; t <= 1f; t += 0.05f)
        {
            float value = TimeFunctions.CubicBezier(0.42f, 0f, 0.58f, 1f, t);
            Assert.True(value > previous);
            previous = value;
        }

        // The subtitle pop curve's control value of 1.2 overshoots before settling at 1.
        Assert.True(TimeFunctions.CubicBezier(0.2f, 0.9f, 0.3f, 1.2f, 0.6f) > 1f);
        // Elastic out rises above 1 early and still ends exactly at 1.
        Assert.True(TimeFunctions.EaseOutElastic(0.2f) > 1f);
        Assert.Equal(1f, TimeFunctions.EaseOutElastic(1f), 3);
    }
}
