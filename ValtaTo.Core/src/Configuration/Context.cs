/*
 * Carries the edit configuration, the resource manager and the current drawing surface through a
 * render. Elements call CurrentSnapshot to copy what has been drawn so far; it returns null until
 * AddSurface has been called, and the caller owns the returned image. Dispose runs only once: it
 * frees any audio elements the configuration still holds, then disposes the resource manager.
 */
using ValtaTo.Core.Elements.Image;
using ValtaTo.Core.Elements;
using ValtaTo.Core.Tools.Image;
using SkiaSharp;
using System;
using ValtaTo.Core.Filters;
using ValtaTo.Core.Filters.Image;
using ValtaTo.Core.Transitions;
using ValtaTo.Core.Animations;
using ValtaTo.Core.Tools;
using ValtaTo.Core.Resources;
using ValtaTo.Core.Layers;

namespace ValtaTo.Core.Configuration
{
    public class Context : IDisposable
    {
        public EditConfiguration Configuration { get; private set; }
        public ResourceManager ResourceManager { get; private set; }

        private SKSurface _surface;
        private bool _disposed;

        public Context(EditConfiguration configuration, ResourceManager resourceManager)
        {
            Configuration = configuration;
            ResourceManager = resourceManager;
        }

        public void AddSurface(SKSurface surface)
        {
            _surface = surface;
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            Configuration.FreeRemainingElements<AudioElement>();
            ResourceManager.Dispose();
        }

        public SKImage CurrentSnapshot()
        {
            return _surface?.Snapshot();
        }
    }
}
