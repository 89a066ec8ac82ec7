/*
 * Scales each color channel around its midpoint by the value, through a color matrix built once
 * and composed onto the paint.
 */
using ValtaTo.Core.Filters.Image.Util;
using SkiaSharp;

namespace ValtaTo.Core.Filters.Image;

public class ContrastFilter : ImageFilter
{
    private float _value;

    private SKColorFilter _filter;

    public ContrastFilter(float value)
    {
        _value = value;

        var matrix = MatrixHelper.EmptyColorMatrix();
        // The offset keeps 0.5 fixed: value 2 gives offset -0.5, so 0.5 stays 0.5 while 0.75
        // becomes 1.
        var offset = -0.5f * value + 0.5f;

        matrix[0] = value;
        matrix[6] = value;
        matrix[12] = value;
        matrix[4] = offset;
        matrix[9] = offset;
        matrix[14] = offset;
        matrix[18] = 1;

        _filter = SKColorFilter.CreateColorMatrix(matrix);
    }

    public override void Apply(SKPaint paint)
    {
        UpsertColorFilter(paint, _filter);
    }
}
