/*
 * Rotates hue by an angle in degrees through a color matrix that animation can change from frame
 * to frame. Animate stores the new angle and flags a change, and the next Apply rebuilds the Skia
 * filter from the reused matrix array, disposes the old filter and composes the new one onto the
 * paint.
 */
using System.Numerics;
using SkiaSharp;
using ValtaTo.Core.Animations;
using ValtaTo.Core.Filters.Image.Util;

namespace ValtaTo.Core.Filters.Image;

public class HueFilter : ImageFilter, IAnimatableFilter
{
    private float _degrees;

    /// <summary>
    /// Animate sets this and Apply clears it, so one rebuild serves however many Animate calls came
    /// in between.
    /// </summary>
    private bool _changed;

    private SKColorFilter? _filter;

    private float[] _matrix;

    public HueFilter(float degrees)
    {
        _degrees = degrees;
        _matrix = MatrixHelper.EmptyColorMatrix();
        _filter = CreateHueRotateFilter();
    }

    public HueFilter() : this(0) { }

    public override void Apply(SKPaint paint)
    {
        if (_changed)
        {
            _filter?.Dispose();
            _filter = CreateHueRotateFilter();
        }

        UpsertColorFilter(paint, _filter!);
        _changed = false;
    }

    public static bool HasAnimation(Animation animation)
    {
        return animation.HasParameter("hue_degrees");
    }

    public void Animate(Animation animation)
    {
        _degrees = animation.GetParameterValue("hue_degrees");
        _changed = true;
    }

    private SKColorFilter CreateHueRotateFilter()
    {
        // At 0 degrees cos is 1 and sin is 0, so row 0 becomes .213 + .787 = 1, then 0 and 0, and
        // the whole matrix is the identity.
        float cosAngle = MathF.Cos(_degrees * MathF.PI / 180f);
        float sinAngle = MathF.Sin(_degrees * MathF.PI / 180f);

        _matrix[0] = .213f + cosAngle * .787f - sinAngle * .213f;
        _matrix[1] = .715f - cosAngle * .715f - sinAngle * .715f;
        _matrix[2] = .072f - cosAngle * .072f + sinAngle * .928f;
        _matrix[3] = _matrix[4] = 0.0f;
        _matrix[5] = .213f - cosAngle * .213f + sinAngle * .143f;
        _matrix[6] = .715f + cosAngle * .285f + sinAngle * .140f;
        _matrix[7] = .072f - cosAngle * .072f - sinAngle * .283f;
        _matrix[8] = _matrix[9] = 0f;
        _matrix[10] = .213f - cosAngle * .213f - sinAngle * .787f;
        _matrix[11] = .715f - cosAngle * .715f + sinAngle * .715f;
        _matrix[12] = .072f + cosAngle * .928f + sinAngle * .072f;
        _matrix[13] = _matrix[14] = 0f;
        _matrix[15] = _matrix[16] = _matrix[17] = 0;
        _matrix[18] = 1.0f;
        _matrix[19] = 0;

        return SKColorFilter.CreateColorMatrix(_matrix);
    }
}
