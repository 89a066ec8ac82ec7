/*
 * Turns colors gray with a fixed luminance-weighted color matrix, built once and composed onto the
 * paint on Apply.
 */
using ValtaTo.Core.Filters.Image.Util;
using SkiaSharp;

namespace ValtaTo.Core.Filters.Image;

public class GrayscaleFilter : ImageFilter
{
    private SKColorFilter _filter;

    public GrayscaleFilter()
    {
        // With amount fixed at 0, every row reduces to .2126, .7152 and 1 - .9278 = .0722, so all
        // three channels get the same weighted sum and white stays white.
        float amount = 0f;
        var matrix = MatrixHelper.EmptyColorMatrix();
        matrix[0] = .2126f + .7874f * amount;
        matrix[1] = .7152f - .7152f * amount;
        matrix[2] = 1 - (matrix[0] + matrix[1]);
        matrix[3] = matrix[4] = 0;
        matrix[5] = .2126f - .2126f * amount;
        matrix[6] = .7152f + .2848f * amount;
        matrix[7] = 1 - (matrix[5] + matrix[6]);
        matrix[8] = matrix[9] = 0;
        matrix[10] = .2126f - .2126f * amount;
        matrix[11] = .7152f - .7152f * amount;
        matrix[12] = 1 - (matrix[10] + matrix[11]);
        matrix[13] = matrix[14] = 0;
        matrix[15] = matrix[16] = matrix[17] = matrix[19] = 0;
        matrix[18] = 1;

        _filter = SKColorFilter.CreateColorMatrix(matrix);
    }

    public override void Apply(SKPaint paint)
    {
        UpsertColorFilter(paint, _filter);
    }
}
