/*
 * Blurs with an equal sigma on both axes through a Skia image filter built once and merged into
 * the paint's image filter.
 */
using SkiaSharp;

namespace ValtaTo.Core.Filters.Image;

public class GaussianBlurFilter : ImageFilter
{
    private float _sigma;

    private SKImageFilter _filter;

    public GaussianBlurFilter(float sigma)
    {
        _sigma = sigma;
        _filter = SKImageFilter.CreateBlur(sigma, sigma);
    }

    public override void Apply(SKPaint paint)
    {
        UpsertImageFilter(paint, _filter);
    }
}
