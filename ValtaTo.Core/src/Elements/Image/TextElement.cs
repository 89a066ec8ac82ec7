/*
 * Draws a block of styled text with optional halo strokes, a rounded background and border, and a
 * drop shadow, using RichTextKit for layout and SkiaSharp for painting. TextOptions carries the
 * look, and TextElement reads it and also writes opacity-faded colours back into it. Each Process
 * call advances any animation and copies its values into Transform and Opacity, builds the text
 * block from the font resource on first use, places it at a pivot point and rotates the canvas. It
 * then paints background, shadow and text in that back-to-front order. A change flag set by
 * animated x or y, or by added text, makes the pivot and the background path be recomputed.
 */
using ValtaTo.Core.Animations;
using ValtaTo.Core.Configuration;
using ValtaTo.Core.Resources;
using ValtaTo.Core.Tools;
using SkiaSharp;
using Topten.RichTextKit;

namespace ValtaTo.Core.Elements.Image;

/// <summary>
/// The colour properties are overwritten by TextElement with opacity-adjusted alpha, so one
/// instance passed to two elements would be changed for both.
/// </summary>
public record TextOptions
{
    public string Text { get; set; }
    public SKColor Color { get; set; }
    public int StrokeWidth { get; set; }
    public SKColor? StrokeColor { get; set; }
    /// <summary>
    /// Added to StrokeWidth to give the wider first halo; for example 3 and 2 give a 5-wide halo in
    /// the outer colour under a 2-wide one.
    /// </summary>
    public int OuterStrokeWidth { get; set; }
    public SKColor? OuterStrokeColor { get; set; }
    public TextAlignment TextAlignment { get; set; }
    public int BorderWidth { get; set; }
    public int BorderRadius { get; set; }
    public SKColor? BorderColor { get; set; }
    public SKColor? BackgroundColor { get; set; }
    public int PaddingX { get; set; }
    public int PaddingY { get; set; }
    /// <summary>
    /// When true, Transform X and Y mark the centre of the measured text and rotation turns about
    /// that point; otherwise they mark the top-left corner and rotation uses the transform's pivot
    /// fields.
    /// </summary>
    public bool Justify { get; set; }  
    public float LetterSpacing { get; set; } 

    public TextOptions(string text, SKColor color)
    {
        Text = text;
        Color = color;
    }
}

public class TextElement : ImageElement, IUsesResource, ITransformable, IAnimatable
{
    protected TextOptions _options;  

    private SKPath _borderRectanglePath; 
    private TextBlock _textBlock;
    private Style _textBlockStyle;
    private SKPaint _backgroundPaint;
    private SKPaint _borderPaint;
    /// <summary>
    /// Set when x or y is animated or text is added, and cleared only when the background path is
    /// rebuilt; while set, the pivot is recomputed on every frame.
    /// </summary>
    private bool _transformChanged;
    /// <summary>
    /// Top-left point where the text block is painted; a value of exactly (0,0) counts as not yet
    /// computed, so that position is recomputed each frame.
    /// </summary>
    private SKPoint _textPivotPoint;

    /// <summary>
    /// Cached shadow-only image, its rounded canvas-space bounds, and the opacity the text had when
    /// it was captured.
    /// </summary>
    private SKImage? _shadowImage;
    private SKRectI _shadowBounds;
    private float _shadowCaptureOpacity;
    private SKPaint? _shadowDrawPaint;
    
    protected bool IsInitialized => _textBlock != null;

    public Transform Transform { get; set; }
    public float Opacity { get; set; }
    public string ResourceId { get; set; }
    public SubtitleShadowOptions Shadow { get; set; }

    public TextElement(string layerId, string resourceId, long from, long to, TextOptions options, Transform transform) : base(layerId, from, to)
    {
        _options = options;
        Transform = transform;
        ResourceId = resourceId;
    }

    public Animation Animation { get; set; }

    /// <summary>
    /// Order matters: animation updates Transform before the pivot is computed, and rotation is
    /// applied before anything is drawn; the rotation is left on the canvas when this method
    /// returns.
    /// </summary>
    public override void Process(Context context, SKCanvas canvas, TimeSpan timestamp, TimeSpan deltaTime)
    {
        if (Animation != null)
        {
            Animation.Animate(deltaTime);
            UpdatePropertiesAfterAnimation();
        }

        if (_textBlock == null)
        {
            // The font resource is looked up only once, when the text block does not yet exist.
            InitializeTextBlock(context.ResourceManager.Get<FontResource>(ResourceId));
        }

        if (_textPivotPoint.IsEmpty || _transformChanged)
        {
            CalculateTextPivotPoint();
        }

        if (Transform.Rotation != 0)
        {
            RotateCanvas(canvas);
        }

        if (_options.BorderWidth > 0 || _options.BackgroundColor != null)
        {
            DrawTextBackground(canvas);
        }

        if (Shadow != null)
        {
            // A fully transparent shadow colour skips both capture and drawing.
            if (Shadow.Color.Alpha > 0)
            {
                DrawCachedShadow(canvas);
            }
        }

        PaintText(canvas);
    }

    /// <summary>
    /// With an outer stroke, the text is painted twice: first with the wide outer halo, then with
    /// the inner halo or none, so a band of outer colour shows around the inner stroke. The style
    /// keeps the inner settings afterwards, which is why the outer values are set again on every
    /// call.
    /// </summary>
    private void PaintText(SKCanvas canvas)
    {
        if (_options.OuterStrokeWidth > 0)
        {
            _textBlockStyle.HaloColor = _options.OuterStrokeColor ?? _options.Color;
            _textBlockStyle.HaloWidth = _options.OuterStrokeWidth + _options.StrokeWidth;
            _textBlock.Paint(canvas, _textPivotPoint);
            
            if (_options.StrokeWidth > 0)
            {
                _textBlockStyle.HaloColor = _options.StrokeColor ?? _options.Color;
                _textBlockStyle.HaloWidth = _options.StrokeWidth;
            }
            else
            {
                _textBlockStyle.HaloWidth = 0;
            }
        }
        
        _textBlock.Paint(canvas, _textPivotPoint);
    }

    /// <summary>
    /// The shadow is rendered once into an offscreen image around the text and then reused, only
    /// faded by a draw alpha, until its bounds change or the opacity rises.
    /// </summary>
    private void DrawCachedShadow(SKCanvas canvas)
    {
        // Half of Shadow.Blur is used as the blur sigma in both directions.
        var blur = Shadow.Blur / 2f;
        // Margin that keeps strokes, blur, offset and glyph overhang inside the capture; for
        // example strokes 2 and 1, Blur 4 (sigma 2, times 3 gives 6), offsets 3 and -5 (5) and
        // font size 40 (20) give 34.
        var pad = _options.StrokeWidth + _options.OuterStrokeWidth + blur * 3f
                  + Math.Max(Math.Abs(Shadow.OffsetX), Math.Abs(Shadow.OffsetY)) + _textBlockStyle.FontSize * 0.5f;

        var bounds = SKRectI.Ceiling(new SKRect(
            _textPivotPoint.X - pad,
            _textPivotPoint.Y - pad,
            _textPivotPoint.X + _textBlock.MeasuredWidth + pad,
            _textPivotPoint.Y + _textBlock.MeasuredHeight + pad));

        // An empty area or an invisible element draws nothing, but the cached image is kept.
        if (bounds.Width <= 0 || bounds.Height <= 0 || Opacity <= 0f)
        {
            return;
        }

        // The bounds, or an opacity above the captured one, invalidate the cache, since a capture
        // can only be dimmed. A colour, offset or blur change at the same bounds keeps the old image.
        if (_shadowImage == null || bounds != _shadowBounds || Opacity > _shadowCaptureOpacity)
        {
            // The filter outputs only the blurred, offset shadow, so the text itself is not part
            // of the captured image.
            var shadowPaint = new SKPaint
            {
                ImageFilter = SKImageFilter.CreateDropShadowOnly(
                    Shadow.OffsetX,
                    Shadow.OffsetY,
                    blur, blur,
                    Shadow.Color)
            };

            using (shadowPaint)
            using (var surface = SKSurface.Create(new SKImageInfo(bounds.Width, bounds.Height,
                       SKColorType.Rgba8888, SKAlphaType.Premul)))
            {
                // Surface creation can return null; the shadow is then skipped for this frame and
                // any older cache is kept.
                if (surface == null)
                {
                    return;
                }

                var shadowCanvas = surface.Canvas;
                shadowCanvas.Clear(SKColors.Transparent);
                // Shifts canvas coordinates so that the bounds' top-left corner maps to the image
                // origin.
                shadowCanvas.Translate(-bounds.Left, -bounds.Top);
                // The text is drawn into a layer, and the drop-shadow filter is applied to that
                // layer when Restore composites it.
                shadowCanvas.SaveLayer(shadowPaint);
                // The text colours carry the current opacity in their alpha, so the captured
                // shadow is already faded by that opacity.
                PaintText(shadowCanvas);
                shadowCanvas.Restore();

                _shadowImage?.Dispose();
                _shadowImage = surface.Snapshot();
                _shadowBounds = bounds;
                _shadowCaptureOpacity = Opacity;
            }
        }

        // Fades the cached capture down to the current opacity; for example a capture at 0.8 drawn
        // at 0.4 uses 0.5, an alpha of 127.
        var drawAlpha = _shadowCaptureOpacity > 0f
            ? Math.Min(1f, Opacity / _shadowCaptureOpacity)
            : 1f;
        _shadowDrawPaint ??= new SKPaint();
        // Only the paint's alpha matters here: it scales the cached image when drawn.
        _shadowDrawPaint.Color = SKColors.Black.WithAlpha((byte)(255 * drawAlpha));
        canvas.DrawImage(_shadowImage, bounds.Left, bounds.Top, _shadowDrawPaint);
    }

    /// <summary>
    /// X and Y are flagged as changes because they move the pivot and the background path, while
    /// rotation is applied to the canvas each frame and needs no flag.
    /// </summary>
    public void UpdatePropertiesAfterAnimation()
    {
        if (Animation == null)
        {
            return;
        }

        if (Animation.HasParameter("x"))
        {
            // The cast truncates, so an animated 10.9 becomes 10.
            Transform.X = (int)Animation.GetParameterValue("x");
            _transformChanged = true;
        }

        if (Animation.HasParameter("y"))
        {
            Transform.Y = (int)Animation.GetParameterValue("y");
            _transformChanged = true;
        }

        if (Animation.HasParameter("rotation"))
        {
            Transform.Rotation = Animation.GetParameterValue("rotation");
        }

        if (Animation.HasParameter("opacity"))
        {
            Opacity = Animation.GetParameterValue("opacity");
            UpdateColors();
        }
    }

    /// <summary>
    /// Appends text to the existing block, or does nothing before initialisation, but always sets
    /// the change flag so the pivot and background are measured again.
    /// </summary>
    protected void DrawText(string text, Style style = null)
    {
        _textBlock?.AddText(text, style ?? _textBlockStyle);
        _transformChanged = true;
    }
    
    /// <summary>
    /// Does not set the change flag, so the background path keeps its old size until text is added
    /// again.
    /// </summary>
    protected void ClearText()
    {
        _textBlock?.Clear();
    }

    /// <summary>
    /// The alpha replaces the stored alpha rather than multiplying it, so opacity 0.5 gives 127
    /// (255 × 0.5 truncated) whatever the colours had before.
    /// </summary>
    private void UpdateColors()
    {
        var alpha = (byte)(255 * Opacity);
        _options.Color = _options.Color.WithAlpha(alpha); 
        _options.StrokeColor = _options.StrokeColor?.WithAlpha(alpha); 
        _options.OuterStrokeColor = _options.OuterStrokeColor?.WithAlpha(alpha); 
        _options.BorderColor = _options.BorderColor?.WithAlpha(alpha); 
        _options.BackgroundColor = _options.BackgroundColor?.WithAlpha(alpha);

        if (_textBlockStyle != null)
        {
            _textBlockStyle.TextColor = _options.Color;
            
            // Only the inner halo is set here, and PaintText sets the outer pass itself on each
            // frame.
            if (_options.StrokeWidth > 0 || _options.OuterStrokeWidth > 0)
            {
                _textBlockStyle.HaloColor = _options.StrokeColor ?? _options.Color;
                _textBlockStyle.HaloWidth = _options.StrokeWidth;
            }
        }
    }

    private void DrawTextBackground(SKCanvas canvas)
    {
        // This is the only place that clears the change flag.
        if (_transformChanged || _borderRectanglePath == null)
        {
            _borderRectanglePath?.Dispose();
            _borderRectanglePath = CalculateRectangleArea();
            _transformChanged = false;
        }
        
        _backgroundPaint ??= new SKPaint { IsAntialias = true };
        _backgroundPaint.Style = SKPaintStyle.Fill;
        // With only a border requested, the fill falls back to SKColor.Empty.
        _backgroundPaint.Color = _options.BackgroundColor ?? SKColor.Empty;
        
        canvas.DrawPath(_borderRectanglePath, _backgroundPaint);
        
        if (_options.BorderWidth > 0)
        {
            _borderPaint ??= new SKPaint { IsAntialias = true };
            _borderPaint.Style = SKPaintStyle.Stroke;
            _borderPaint.Color = _options.BorderColor ?? SKColor.Empty;
            // The stroke is centred on the path, so half of the border width lies outside the
            // padded box.
            _borderPaint.StrokeWidth = _options.BorderWidth;
            
            canvas.DrawPath(_borderRectanglePath, _borderPaint);
        }
    }

    /// <summary>
    /// Builds a rounded rectangle around the measured text plus padding, in canvas coordinates. For
    /// example, a 200×50 text at pivot (100,300) with padding 10 and 5 spans (90,295) to (310,355).
    /// With BorderRadius 40, radiusX is min(40, 110) = 40 and radiusY is min(40, 30) = 30.
    /// </summary>
    private SKPath CalculateRectangleArea()
    {
        var rect = SKRect.Create(_textBlock.MeasuredWidth, _textBlock.MeasuredHeight);

        int halfBorderWidth = 0;

        float topLeftX = _textPivotPoint.X - _options.PaddingX + rect.Left - halfBorderWidth;
        float topLeftY = _textPivotPoint.Y - _options.PaddingY + rect.Top - halfBorderWidth;

        float topRightX = _textPivotPoint.X + rect.Right + _options.PaddingX + halfBorderWidth;
        float topRightY = _textPivotPoint.Y - _options.PaddingY + rect.Top - halfBorderWidth;

        float bottomLeftX = _textPivotPoint.X - _options.PaddingX + rect.Left - halfBorderWidth;
        float bottomLeftY = _textPivotPoint.Y + rect.Bottom + _options.PaddingY + halfBorderWidth;

        float bottomRightX = _textPivotPoint.X + rect.Right + _options.PaddingX + halfBorderWidth;
        float bottomRightY = _textPivotPoint.Y + rect.Bottom + _options.PaddingY + halfBorderWidth;

        float radiusWhole = (float)_options.BorderRadius;
        float radiusX = Math.Min(radiusWhole, (rect.Width + _options.PaddingX * 2) / 2);
        float radiusY = Math.Min(radiusWhole, (rect.Height + _options.PaddingY * 2) / 2);

        const float kMagicHandleConstant = 0.44771522f;
        var path = new SKPath();
        // The outline starts on the left edge below the top-left corner and runs clockwise: across
        // the top, down the right, across the bottom and up the left, with a cubic curve at each
        // corner.
        path.MoveTo(new SKPoint(topLeftX, topLeftY + radiusY));
        path.CubicTo(
            new SKPoint(topLeftX, topLeftY + kMagicHandleConstant * radiusY),
            new SKPoint(topLeftX + kMagicHandleConstant * radiusX, topLeftY),
            new SKPoint(topLeftX + radiusX, topLeftY));
        path.LineTo(new SKPoint(topRightX - radiusX, topRightY));
        path.CubicTo(
            new SKPoint(topRightX - kMagicHandleConstant * radiusX, topRightY),
            new SKPoint(topRightX, topRightY + kMagicHandleConstant * radiusY),
            new SKPoint(topRightX, topRightY + radiusY));
        path.LineTo(new SKPoint(bottomRightX, bottomRightY - radiusY));
        path.CubicTo(
            new SKPoint(bottomRightX, bottomRightY - kMagicHandleConstant * radiusY),
            new SKPoint(bottomRightX - kMagicHandleConstant * radiusX, bottomRightY),
            new SKPoint(bottomRightX - radiusX, bottomRightY));
        path.LineTo(new SKPoint(bottomLeftX + radiusX, bottomLeftY));
        path.CubicTo(
            new SKPoint(bottomLeftX + kMagicHandleConstant * radiusX, bottomLeftY),
            new SKPoint(bottomLeftX, bottomLeftY - kMagicHandleConstant * radiusY),
            new SKPoint(bottomLeftX, bottomLeftY - radiusY));
        path.LineTo(new SKPoint(topLeftX, topLeftY + radiusY));
        path.Close();

        return path;
    }

    /// <summary>
    /// Replaces any existing block and adds the option text as its first run; the style object
    /// built here is reused by the painting and colour-update methods.
    /// </summary>
    protected void InitializeTextBlock(FontResource resource)
    {
        _textBlock = new TextBlock()
        {
            Alignment = _options.TextAlignment
        };

        if (resource.HasCustomTypeface)
        {
            var customFontMapper = new CustomFontMapper();
            customFontMapper.RegisterFromFontResource(resource);

            _textBlock.FontMapper = customFontMapper;
        }
        
        var alpha = (byte)(255 * Opacity);
        _textBlockStyle = new Style()
        {
            FontFamily = resource.FontDescription.Font,
            FontSize = (float) resource.FontDescription.Size,
            TextColor = _options.Color.WithAlpha(alpha),
            FontWeight = resource.FontDescription.Weight,
            FontItalic = resource.FontDescription.IsItalic,
            LetterSpacing = _options.LetterSpacing
        }; 
        
        // With only an outer stroke, the halo width here is StrokeWidth, which is zero; PaintText
        // supplies the outer width.
        if (_options.StrokeWidth > 0 || _options.OuterStrokeWidth > 0)
        {
            _textBlockStyle.HaloColor = _options.StrokeColor ?? _options.Color;
            _textBlockStyle.HaloWidth = _options.StrokeWidth;
        }
        
        _textBlock.AddText(_options.Text, _textBlockStyle);
    }

    /// <summary>
    /// With Justify, the text is centred on Transform: for example, Transform (640,360) and a
    /// 300×60 block give a pivot of (490,330).
    /// </summary>
    private void CalculateTextPivotPoint()
    {
        if (_options.Justify)
        {
            _textPivotPoint = new SKPoint(Transform.X - (_textBlock.MeasuredWidth / 2), Transform.Y - (_textBlock.MeasuredHeight / 2));
            return;
        }

        _textPivotPoint = new SKPoint(Transform.X, Transform.Y);
    }
    
    /// <summary>
    /// Rotation turns about the same point that placement is based on when Justify is set, and
    /// otherwise about the transform's explicit pivot.
    /// </summary>
    private void RotateCanvas(SKCanvas canvas)
    {
        if (_options.Justify)
        {
            canvas.RotateDegrees(Transform.Rotation, Transform.X, Transform.Y);
            return;
        }

        canvas.RotateDegrees(Transform.Rotation, Transform.RotationPivotX, Transform.RotationPivotY);
    }
}
