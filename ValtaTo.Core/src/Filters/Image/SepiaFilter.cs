/*
 * Tints colors toward sepia with a color matrix built once from the amount and composed onto the
 * paint on Apply.
 */
using ValtaTo.Core.Filters.Image.Util;
using SkiaSharp;

namespace ValtaTo.Core.Filters.Image;

public class SepiaFilter : ImageFilter
{
    private float _amount;

    private SKColorFilter _filter;

    public SepiaFilter(float amount)
    {
        _amount = amount;

        var matrix = MatrixHelper.EmptyColorMatrix();
        // Amount 0 gives the full sepia weights; amount 1 turns row 0 into .393 + .607 = 1, .769 -
        // .769 = 0 and .189 - .189 = 0, the identity.
        matrix[0] = .393f + .607f * amount;
        matrix[1] = .769f - .769f * amount;
        matrix[2] = .189f - .189f * amount;
        matrix[3] = matrix[4] = 0;
        matrix[5] = .349f - .349f * amount;
        matrix[6] = .686f + .314f * amount;
        matrix[7] = .168f - .168f * amount;
        matrix[8] = matrix[9] = 0;
        matrix[10] = .272f - .272f * amount;
        matrix[11] = .534f - .534f * amount;
        matrix[12] = .131f + .869f * amount;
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
