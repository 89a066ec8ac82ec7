using SkiaSharp;

namespace ValtaTo.Core.Filters;

public abstract class ImageFilter : Filter
{
    public abstract void Apply(SKPaint paint);

    // Multiple filters on the same element merge into its single per-element paint.
    // Composing (not replacing) their effects is what makes e.g. brightness + contrast work.
    protected void UpsertColorFilter(SKPaint paint, SKColorFilter filter)
    {
        // The new filter runs after the existing one: output = filter(existing(color)).
        paint.ColorFilter = paint.ColorFilter != null
            ? SKColorFilter.CreateCompose(outer: filter, inner: paint.ColorFilter)
            : filter;
    }

    protected void UpsertImageFilter(SKPaint paint, SKImageFilter filter)
    {
        // Merge blends both results side by side rather than chaining them, so a second blur does
        // not blur the first.
        paint.ImageFilter = paint.ImageFilter != null
            ? SKImageFilter.CreateMerge(paint.ImageFilter, filter)
            : filter;
    }
}
