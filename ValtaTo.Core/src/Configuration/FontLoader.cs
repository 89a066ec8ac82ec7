/*
 * Describes the fonts an edit uses and turns those descriptions into FontResource objects. A
 * description with a non-empty Path gets a typeface loaded eagerly, either downloaded over HTTP or
 * HTTPS or read from a local file; any other description becomes a resource with a null typeface.
 * Loading blocks the calling thread, and a missing file, failed download or unreadable font throws
 * and stops the whole batch.
 */
using ValtaTo.Core.Logger;
using ValtaTo.Core.Resources;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;

namespace ValtaTo.Core.Configuration
{
    public struct FontDescription
    {
        public string ResourceId;
        public string Font;
        public string Style;
        public int Size;
        public string Path;

        public readonly bool IsCustomFont => !string.IsNullOrEmpty(Path);

        /// <summary>
        /// Unknown or missing styles weigh 400. "italic" also falls to 400, since only boldItalic
        /// pairs weight 700 with italics.
        /// </summary>
        public readonly int Weight =>
            Style switch
            {
                "normal" => 400,
                "semibold" => 500,
                "bold" => 700,
                "boldItalic" => 700,
                _ => 400
            };

        public readonly bool IsItalic => Style == "italic" || Style == "boldItalic";
    }

    public class FontLoader
    {
        /// <summary>
        /// One HttpClient is shared by every download in the process.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();

        public static IEnumerable<FontResource> LoadFonts(IList<FontDescription> fontDescriptions)
        {
            List<FontResource> fonts = new(fontDescriptions.Count);

            foreach (FontDescription font in fontDescriptions)
            {
                SKTypeface? customTypeface = null;

                if (font.IsCustomFont)
                {
                    customTypeface = LoadTypefaceFromPath(font.Path);
                    Log.Info($"Loaded custom font '{font.Font}' from: {font.Path}");
                }

                fonts.Add(new FontResource(font.ResourceId, font, customTypeface));
            }

            return fonts;
        }

        private static SKTypeface LoadTypefaceFromPath(string path)
        {
            // Only absolute http or https URIs are downloaded. Anything else is passed to
            // File.Exists as a path.
            if (Uri.TryCreate(path, UriKind.Absolute, out Uri uri) && (uri.Scheme == "http" || uri.Scheme == "https"))
            {
                return LoadTypefaceFromUrl(path);
            }

            if (!System.IO.File.Exists(path))
            {
                throw new System.IO.FileNotFoundException($"Font file not found: {path}");
            }

            return SKTypeface.FromFile(path) ?? throw new InvalidOperationException($"Failed to load font from file: {path}");
        }

        private static SKTypeface LoadTypefaceFromUrl(string url)
        {
            Log.Info($"Downloading font from: {url}");

            using HttpResponseMessage response = _httpClient.GetAsync(url).GetAwaiter().GetResult();
            // A non-success status throws HttpRequestException before any font data is read.
            response.EnsureSuccessStatusCode();

            using Stream stream = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult();
            using SKManagedStream skStream = new SKManagedStream(stream);

            return SKTypeface.FromStream(skStream) ?? throw new InvalidOperationException($"Failed to load font from URL: {url}");
        }

        private static SKFontStyle GetFontStyle(string style)
        {
            // Unknown styles, including "semibold", map to Normal here, unlike Weight above, which
            // gives semibold 500.
            return style switch
            {
                "normal" => SKFontStyle.Normal,
                "bold" => SKFontStyle.Bold,
                "italic" => SKFontStyle.Italic,
                "boldItalic" => SKFontStyle.BoldItalic,
                _ => SKFontStyle.Normal
            };
        }
    }
}
