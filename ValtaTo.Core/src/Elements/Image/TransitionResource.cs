/*
 * Base for a source of transition frames drawn on the shared canvas. TransitionElement disposes
 * each returned image, and Dispose does nothing by default.
 */
using SkiaSharp;
using System;
using ValtaTo.Core.Configuration;

namespace ValtaTo.Core.Elements.Image
{
    public abstract class TransitionResource : IDisposable
    {
        public abstract SKImage GetImage(Context context, SKCanvas canvas, TimeSpan currentTimestamp, TimeSpan deltaTime);

        public virtual void Dispose() { }
    }
}
