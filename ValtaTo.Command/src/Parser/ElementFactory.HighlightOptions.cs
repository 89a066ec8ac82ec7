/*
 * Turns a dynamically typed JSON element into a HighlightOptions object by reading each
 * highlight-related property by name. Color values are strings passed to SKColor.Parse, and
 * numeric values are cast to int at runtime through dynamic binding. Several settings stay
 * nullable, while others receive fixed fallbacks.
 */
using SkiaSharp;

namespace ValtaTo.Command.Parser;

using ValtaTo.Core.Elements.Image;

public partial class ElementFactory
{
    /// <summary>
    /// Each read goes through ?.Value, so a property that resolves to null yields null instead of
    /// throwing at the member access. That null then either becomes a nullable option or is
    /// replaced by a default.
    /// </summary>
    private HighlightOptions ParseHighlightOptions(dynamic jsonElement)
    {
        // Stroke, color and font settings keep null when their value is null. Border width, border
        // radius and padding fall back to 0 through ??, and popDuration falls back to 260, so an
        // element without popDuration gets PopDurationMs of 260.
        var options = new HighlightOptions();
        
        // Parse HighlightStrokeWidth
        options.StrokeWidth = jsonElement.highlightStrokeWidth?.Value != null
            ? (int?)jsonElement.highlightStrokeWidth.Value
            : null;
            
        // Parse HighlightStrokeColor
        options.StrokeColor = jsonElement.highlightStrokeColor?.Value != null
            ? SKColor.Parse((string)jsonElement.highlightStrokeColor.Value)
            : (SKColor?)null;
            
        // Parse HighlightOuterStrokeWidth
        options.OuterStrokeWidth = jsonElement.highlightOuterStrokeWidth?.Value != null
            ? (int?)jsonElement.highlightOuterStrokeWidth.Value
            : null;
            
        // Parse HighlightOuterStrokeColor
        options.OuterStrokeColor = jsonElement.highlightOuterStrokeColor?.Value != null
            ? SKColor.Parse((string)jsonElement.highlightOuterStrokeColor.Value)
            : (SKColor?)null;
            
        // Parse HighlightBorderWidth
        options.BorderWidth = (int)(jsonElement.highlightBorderWidth?.Value ?? 0);
            
        // Parse HighlightBorderRadius
        options.BorderRadius = (int)(jsonElement.highlightBorderRadius?.Value ?? 0);
            
        // Parse HighlightBorderColor
        options.BorderColor = jsonElement.highlightBorderColor?.Value != null
            ? SKColor.Parse((string)jsonElement.highlightBorderColor.Value)
            : (SKColor?)null;
            
        // Parse HighlightBackgroundColor
        options.BackgroundColor = jsonElement.highlightBackgroundColor?.Value != null
            ? SKColor.Parse((string)jsonElement.highlightBackgroundColor.Value)
            : (SKColor?)null;
            
        // Parse HighlightPaddingX
        options.PaddingX = (int)(jsonElement.highlightPaddingX?.Value ?? 0);
            
        // Parse HighlightPaddingY
        options.PaddingY = (int)(jsonElement.highlightPaddingY?.Value ?? 0);
            
        // Parse HighlightColor
        options.Color = jsonElement.highlightColor?.Value != null
            ? SKColor.Parse((string)jsonElement.highlightColor.Value)
            : (SKColor?)null;
            
        // Parse highlightFontSize
        options.FontSize = (int?)jsonElement.highlightFontSize?.Value;
            
        // Parse highlightFontWeight
        options.FontWeight = (int?)jsonElement.highlightFontWeight?.Value;
            
        // Parse popDuration
        options.PopDurationMs = (int)(jsonElement.popDuration?.Value ?? 260);
            
        // A new HighlightOptions is created on every call, so each parsed element gets its own
        // instance.
        return options;
    }
}
