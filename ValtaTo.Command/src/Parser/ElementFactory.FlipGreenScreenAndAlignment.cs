/*
 * Turns parts of an element's JSON into image tools and a text alignment value. Each filter parser
 * scans the "filters" array and builds a tool from the first entry of its type. It returns null
 * when the key is absent or nothing matches.
 */
using ValtaTo.Core.Configuration;
using ValtaTo.Core.Tools.Image;

namespace ValtaTo.Command.Parser;

public partial class ElementFactory
{
    private static FlipTool ParseFlip(dynamic jsonElement)
    {
        if (!jsonElement.ContainsKey("filters")) return null;

        foreach (var effect in jsonElement.filters)
        {
            // The method returns on the first "flip" entry, so any later flip entries are ignored.
            if ((string)effect.type == "flip")
            {
                var direction = (string)(effect.direction ?? "horizontal");

                // A missing direction becomes "horizontal" above, and unrecognized strings also
                // map to Horizontal.
                return new FlipTool(direction switch
                {
                    "horizontal" => FlipDirection.Horizontal,
                    "vertical" => FlipDirection.Vertical,
                    "horizontal_vertical" => FlipDirection.HorizontalVertical,
                    _ => FlipDirection.Horizontal
                });
            }
        }

        return null;
    }

    private GreenScreenTool ParseGreenScreen(dynamic jsonElement)
    {
        if (!jsonElement.ContainsKey("filters")) return null;

        foreach (var effect in jsonElement.filters)
        {
            if ((string)effect.type == "greenScreen")
            {
                var transitionProvider = _systemResourceLoader
                    .RequestTransitionProvider(_videoSettings.Width, _videoSettings.Height, _videoSettings.Fps).Value!;
                var shader = _systemResourceLoader.ShaderLibrary.Request("greenScreen")!;
                return new GreenScreenTool(transitionProvider, shader,
                    SkiaSharp.SKColor.Parse((string)effect.keyColor))
                {
                    // Each tuning value falls back to a default when the JSON omits it; for
                    // example, no similarity gives 0.04.
                    Similarity = (float)(effect.similarity ?? 0.04f),
                    Smoothness = (float)(effect.smoothness ?? 0.036f),
                    Spill = (float)(effect.spill ?? 0.1f)
                };
            }
        }

        return null;
    }

    /// <summary>
    /// Unrecognized values, such as "justify", fall back to left alignment.
    /// </summary>
    private Topten.RichTextKit.TextAlignment ParseTextAlignment(string textAlignment) =>
   textAlignment switch
   {
       "left" => Topten.RichTextKit.TextAlignment.Left,
       "center" => Topten.RichTextKit.TextAlignment.Center,
       "right" => Topten.RichTextKit.TextAlignment.Right,
       _ => Topten.RichTextKit.TextAlignment.Left,
   };
}
