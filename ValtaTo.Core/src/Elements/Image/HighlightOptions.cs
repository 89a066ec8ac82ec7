/*
 * Holds styling values for a highlight as SkiaSharp colors and integers, each read and written
 * through a plain property over a private field. Being a record, two instances are equal when
 * every field matches, and a with-expression copies one with chosen values changed.
 */
using SkiaSharp;

namespace ValtaTo.Core.Elements.Image;

public record HighlightOptions
{
    /// <summary>
    /// These nullable fields stay null until set, so a caller can tell "never given" apart from
    /// zero or a real color.
    /// </summary>
    private SKColor? _color;
    private int? _fontSize;
    private int? _fontWeight;
    private int? _strokeWidth;
    private SKColor? _strokeColor;
    private int? _outerStrokeWidth;
    private SKColor? _outerStrokeColor;
    /// <summary>
    /// Non-nullable fields cannot mark "unset" and start at 0.
    /// </summary>
    private int _borderWidth;
    private int _borderRadius;
    private SKColor? _borderColor;
    private SKColor? _backgroundColor;
    private int _paddingX;
    private int _paddingY;
    private int _popDurationMs;

    public SKColor? Color
    {
        get => _color;
        set => _color = value;
    }
    public int? FontSize
    {
        get => _fontSize;
        set => _fontSize = value;
    }
    public int? FontWeight
    {
        get => _fontWeight;
        set => _fontWeight = value;
    }
    public int? StrokeWidth
    {
        get => _strokeWidth;
        set => _strokeWidth = value;
    }
    public SKColor? StrokeColor
    {
        get => _strokeColor;
        set => _strokeColor = value;
    }
    public int? OuterStrokeWidth
    {
        get => _outerStrokeWidth;
        set => _outerStrokeWidth = value;
    }
    public SKColor? OuterStrokeColor
    {
        get => _outerStrokeColor;
        set => _outerStrokeColor = value;
    }
    public int BorderWidth
    {
        get => _borderWidth;
        set => _borderWidth = value;
    }
    public int BorderRadius
    {
        get => _borderRadius;
        set => _borderRadius = value;
    }
    public SKColor? BorderColor
    {
        get => _borderColor;
        set => _borderColor = value;
    }
    public SKColor? BackgroundColor
    {
        get => _backgroundColor;
        set => _backgroundColor = value;
    }
    public int PaddingX
    {
        get => _paddingX;
        set => _paddingX = value;
    }
    public int PaddingY
    {
        get => _paddingY;
        set => _paddingY = value;
    }

    public int PopDurationMs
    {
        get => _popDurationMs;
        set => _popDurationMs = value;
    }

    /// <summary>
    /// Object initializers run after this constructor, so setting PopDurationMs in one replaces the
    /// 260 assigned here.
    /// </summary>
    public HighlightOptions()
    {
        // Only this field gets a starting value here; every other field keeps null or 0.
        PopDurationMs = 260;
    }
}
