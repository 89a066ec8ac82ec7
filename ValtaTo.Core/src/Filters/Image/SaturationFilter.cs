/*
 * Scales color saturation with a color matrix built once from the amount and composed onto the
 * paint on Apply.
 */
using ValtaTo.Core.Filters.Image.Util;
using SkiaSharp;

namespace ValtaTo.Core.Filters.Image;

public class SaturationFilter : ImageFilter
{
    private float _amount;

    private SKColorFilter _filter;

    public SaturationFilter(float amount)
    {
        _amount = amount;

        var matrix = MatrixHelper.EmptyColorMatrix();
        // Amount 1 makes row 0 equal to 1, 0, 0, the identity; amount 0 gives .213, .715, .072 in
        // every row, which is gray; values in between blend the two, and each row sums to 1.
        matrix[0] = .213f + .787f * amount;
        matrix[1] = .715f - .715f * amount;
        matrix[2] = 1 - (matrix[0] + matrix[1]);
        matrix[3] = 0;
        matrix[4] = 0;
        matrix[5] = .213f - .213f * amount;
        matrix[6] = .715f + .285f * amount;
        matrix[7] = 1 - (matrix[5] + matrix[6]);
        matrix[8] = 0;
        matrix[9] = 0;
        matrix[10] = .213f - .213f * amount;
        matrix[11] = .715f - .715f * amount;
        matrix[12] = 1 - (matrix[10] + matrix[11]);
        matrix[13] = 0;
        matrix[14] = 0;
        matrix[15] = 0;
        matrix[16] = 0;
        matrix[17] = 0;
        matrix[18] = 1;
        matrix[19] = 0;

        _filter = SKColorFilter.CreateColorMatrix(matrix);
    }

    public override void Apply(SKPaint paint)
    {
        UpsertColorFilter(paint, _filter);
    }
}
