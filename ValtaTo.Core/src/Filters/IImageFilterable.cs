/*
 * Default methods for holders of an optional image filter list: ApplyFilters runs each filter on
 * one paint in list order, and GetOrCreateFilter returns the first filter of type T, creating the
 * list or the filter when missing.
 */
using System.Linq;
using SkiaSharp;

namespace ValtaTo.Core.Filters;

public interface IImageFilterable
{
    IList<ImageFilter>? Filters { get; set; }

    void ApplyFilters(SKPaint paint)
    {
        if (Filters == null) return;

        foreach (var filter in Filters)
        {
            filter.Apply(paint);
        }
    }

    T GetOrCreateFilter<T>() where T : ImageFilter, new()
    {
        if (Filters == null)
        {
            Filters = new List<ImageFilter>() { new T() };
        }

        var filter = Filters.Where(filter => filter is T).FirstOrDefault() as T;
        if (filter == null)
        {
            filter = new T();
            Filters.Add(filter);
        }

        return filter;
    }
}
