/*
 * Extends the RichTextKit font mapper so text layout can use typefaces loaded from files or URLs.
 * Typefaces are registered by family name, and a later registration for the same family replaces
 * the earlier one. TypefaceFromStyle returns the registered typeface for a style's family and
 * falls back to the base mapper otherwise.
 */
using Topten.RichTextKit;
using SkiaSharp;
using System.Collections.Generic;
using ValtaTo.Core.Resources;

namespace ValtaTo.Core.Configuration
{
    public class CustomFontMapper : FontMapper
    {
        private readonly Dictionary<string, SKTypeface> _customTypefaces = new();

        public void RegisterTypeface(string fontFamily, SKTypeface typeface)
        {
            _customTypefaces[fontFamily] = typeface;
        }

        public void RegisterFromFontResource(FontResource resource)
        {
            if (resource.HasCustomTypeface)
            {
                RegisterTypeface(resource.FontDescription.Font, resource.Typeface);
            }
        }

        public bool HasCustomTypefaces => _customTypefaces.Count > 0;

        public override SKTypeface TypefaceFromStyle(IStyle style, bool ignoreFontVariants)
        {
            if (_customTypefaces.TryGetValue(style.FontFamily, out SKTypeface? customTypeface))
            {
                return customTypeface;
            }
            return base.TypefaceFromStyle(style, ignoreFontVariants);
        }
    }
}
