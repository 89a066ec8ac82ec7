/*
 * Empty base class shared by the audio and image filter types.
 */
using SkiaSharp;
using ValtaTo.Core.Filters.Image;

namespace ValtaTo.Core.Filters;

public abstract class Filter
{
}
