/*
 * Multiplies red, green and blue by the amount through a color matrix built once and composed onto
 * the paint on Apply.
 */
using ValtaTo.Core.Filters.Image.Util;
using SkiaSharp;

namespace ValtaTo.Core.Filters.Image;

public class BrightnessFilter : ImageFilter
{
    private float _amount;

    private SKColorFilter _filter;

    public BrightnessFilter(float amount)
    {
        _amount = amount;

        var matrix = MatrixHelper.EmptyColorMatrix();
        // Indexes 0, 6 and 12 are the red, green and blue diagonal of the 4x5 matrix; 18 keeps
        // alpha at 1x.
        matrix[0] = amount;
        matrix[6] = amount;
        matrix[12] = amount;
        matrix[18] = 1;

        _filter = SKColorFilter.CreateColorMatrix(matrix);
    }

    public override void Apply(SKPaint paint)
    {
        UpsertColorFilter(paint, _filter);
    }
}
