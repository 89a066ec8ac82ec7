/*
 * Draws one timed subtitle per frame onto a SkiaSharp canvas through a RichTextKit TextBlock, with
 * optional word highlighting, a rounded background box, a cached drop shadow and entry and
 * highlight animations. Process looks up the subtitle at the element's own running clock and
 * builds the text block and animations lazily. DrawSubtitles then refills the block with styled
 * text through one of the highlight modes, finds and clamps the top-left pivot, and draws
 * background, highlight box, shadow and text in that order. The styles are shared mutable objects:
 * font-size scaling and outer-stroke swapping change them for one draw and must be undone straight
 * after. In pop mode the block holds invisible placeholders, and the recorded PoppingWord entries
 * are redrawn scaled and faded on top.
 */
using ValtaTo.Core.Animations;
using ValtaTo.Core.Configuration;
using ValtaTo.Core.Elements.Image.SubtitleAnimations;
using ValtaTo.Core.Resources;
using SkiaSharp;
using System.Text;
using System.Text.RegularExpressions;
using Topten.RichTextKit;

namespace ValtaTo.Core.Elements.Image;

public class SubtitlesElement : ImageElement, ITransformable, IUsesMultipleResources
{
    private readonly string _resourceId;
    private readonly string _fontResourceId;
    /// <summary>
    /// Offset, in milliseconds at construction, added to the element's own clock whenever subtitles
    /// or word timings are looked up.
    /// </summary>
    private readonly TimeSpan _startFrom;
    /// <summary>
    /// Advanced by deltaTime in each Process call after the subtitle lookup, so the first frame
    /// looks up at exactly _startFrom.
    /// </summary>
    private TimeSpan _currentTimestamp;
    /// <summary>
    /// Not readonly because UpdateColors rewrites its colors with the element opacity as alpha.
    /// </summary>
    private TextOptions _options;

    /// <summary>
    /// Screen size is read on the first frame that has a subtitle and is then used for wrapping
    /// width and clamping.
    /// </summary>
    private int _screenWidth;
    private int _screenHeight;

    /// <summary>
    /// Stays null until the first frame with a subtitle; Process tests it for null to run the
    /// one-time setup.
    /// </summary>
    private TextBlock _textBlock = null!;
    private Topten.RichTextKit.Style _defaultStyle = null!;
    /// <summary>
    /// Null when HighlightOptions is unset; simple and advanced modes then add the whole text in
    /// the default style and draw no highlight box.
    /// </summary>
    private Topten.RichTextKit.Style? _highlightStyle;
    
    // Cached paint objects to avoid per-frame allocations.
    private SKPaint? _backgroundPaint;
    private SKPaint? _borderPaint;
    private SKPaint? _highlightPaint;
    private SKPaint? _highlightBorderPaint;
    private SKPaint? _shadowPaint;

    private SKPaint? _popAlphaPaint; // black, reused as paint: attribute in SaveLayer for per-word opacity
    private SKImage? _shadowImage; // cached drop-shadow surface
    private string? _shadowKey; // key for shadow cache invalidation
    private Topten.RichTextKit.Style? _hiddenStyle; // fill + border = transparent
    private Topten.RichTextKit.Style? _hiddenHighlightStyle; // highlight fill+border = transparent
    private TextBlock? _wordBlock; // reusable single-word TextBlock for pop animation measurement
    private SubtitleAnimationBase? _entryAnimation; // animation for entry (new subtitle text)
    private SubtitleAnimationBase? _highlightAnimation; // animation for highlighted word change
    /// <summary>
    /// Separate flag so the factory runs once even when it returns null animations.
    /// </summary>
    private bool _animationsInitialized;
    private string? _previousSubtitleText; // tracks which subtitle text is currently fading in
    
    public IList<string> ResourceIds { get; set; }
    public Transform Transform { get; set; }
    /// <summary>
    /// Applied only when the text block is built (UpdateColors) and when the shadow paint is first
    /// created; later changes do not reach colors already set.
    /// </summary>
    public float Opacity { get; set; }
    public HighlightMode HighlightMode { get; set; } = HighlightMode.Simple;
    public HighlightOptions? HighlightOptions { get; set; }
    public SubtitleAnimationOptions? SubtitleAnimation { get; set; }
    public SubtitleShadowOptions? Shadow { get; set; }
    
    /// <summary>
    /// startFrom is taken as milliseconds; both resource ids are exposed through ResourceIds.
    /// </summary>
    public SubtitlesElement(string layerId, string resourceId, string fontResourceId, long from, long to, TextOptions options,
        Transform transform, long startFrom = 0) : base(layerId, from, to)
    {
        _resourceId = resourceId;
        _fontResourceId = fontResourceId;
        
        ResourceIds = new List<string> { resourceId, fontResourceId };

        _options = options;
        Transform = transform;
        
        _startFrom = TimeSpan.FromMilliseconds(startFrom);
        _currentTimestamp = TimeSpan.FromMilliseconds(0);
    }

    /// <summary>
    /// X and Width are relative to the pivot in block coordinates, LineIndex indexes
    /// _textBlock.Lines, and Progress runs from 0 to 1 over the pop duration.
    /// </summary>
    private readonly record struct PoppingWord(string Text, Topten.RichTextKit.Style Style, int LineIndex, float X, float Width, float Progress);

    private readonly List<PoppingWord> _poppingWords = new();
    /// <summary>
    /// -1 means no word is highlighted; a change between current and previous index triggers the
    /// highlight animation once.
    /// </summary>
    private int _currentHighlightedWordIndex = -1;
    private int _previousHighlightedWordIndex = -1;

    public override void Process(Context context, SKCanvas canvas, TimeSpan timestamp, TimeSpan deltaTime)
    {
        var subtitleResource = context.ResourceManager.Get<SubtitlesResource>(_resourceId);
        // The lookup uses the clock before this frame's delta is added, so a frame shows what was
        // current at its start.
        var subtitle = subtitleResource.GetSubtitle(_startFrom + _currentTimestamp);
        
        _currentTimestamp+=deltaTime;
        
        // With no subtitle nothing is drawn, and the clock still advances.
        if (subtitle == null)
        {
            // Reset animation state so the next subtitle entry triggers the animation
            _previousSubtitleText = null;
            _previousHighlightedWordIndex = -1;
            _entryAnimation?.Reset();
            _highlightAnimation?.Reset();
            return;
        }
        
        // Setup needs the font resource and video size, so it waits for the first frame that
        // actually shows text.
        if (_textBlock == null)
        {
            _screenWidth = context.Configuration.Video.Width;
            _screenHeight = context.Configuration.Video.Height;
            
            var font = context.ResourceManager.Get<FontResource>(_fontResourceId);
            InitializeTextBlock(font);
        }

        // Initialize animations lazily
        if (!_animationsInitialized)
        {
            _entryAnimation = SubtitleAnimationFactory.CreateEntryAnimation(SubtitleAnimation);
            _highlightAnimation = SubtitleAnimationFactory.CreateHighlightAnimation(SubtitleAnimation);
            _animationsInitialized = true;
        }

        // Check if subtitle text changed to trigger entry animation
        if (subtitle.Value.Text != _previousSubtitleText)
        {
            _previousSubtitleText = subtitle.Value.Text;
            // Clearing the previous index means the first highlighted word of new text also
            // triggers the highlight animation.
            _previousHighlightedWordIndex = -1;
            _entryAnimation?.Trigger();
        }

        // Get entry animation scale
        var entryScale = _entryAnimation?.Value ?? 1f;
        _entryAnimation?.Update(deltaTime);

        // Bounce scales the font itself. Example: a size of 40 with scale 0.8 lays out at 32 and
        // is divided back to 40 after drawing. Restore must follow every apply or the size drifts.
        if (SubtitleAnimation?.Style == SubtitleAnimationStyle.Bounce && entryScale != 1f)
        {
            // Scale the font size directly so glyphs are rasterized at the new size.
            // The pivot calculation, shadow rasterization, and glyph paint all use the same block,
            // so they stay in sync automatically — no canvas transform needed.
            ApplyFontSizeScale(entryScale);
            DrawSubtitles(subtitle.Value, canvas, deltaTime, 1f);
            RestoreFontSizeScale(entryScale);
        }
        else if (SubtitleAnimation?.Style == SubtitleAnimationStyle.BounceSlide && entryScale != 1f)
        {
            // BounceSlide scales the canvas inside DrawSubtitles; Save and Restore undo that scale
            // and any rotation added there.
            canvas.Save();
            DrawSubtitles(subtitle.Value, canvas, deltaTime, entryScale);
            canvas.Restore();
        }
        else
        {
            DrawSubtitles(subtitle.Value, canvas, deltaTime);
        }
    }

    /// <summary>
    /// Layers are drawn in order (background, highlight box, shadow, text), so each later one
    /// covers the earlier ones.
    /// </summary>
    private void DrawSubtitles(Subtitle subtitle, SKCanvas canvas, TimeSpan deltaTime, float scale = 1f)
    {
        // The block is refilled every frame because the highlighted word, pop placeholders and
        // font size all depend on time.
        _textBlock.Clear();
        var highlightArea = AddPhrasesToRenderingQueue(subtitle);

        // Reset highlight animation when highlighted word changes
        if (_currentHighlightedWordIndex != _previousHighlightedWordIndex)
        {
            _previousHighlightedWordIndex = _currentHighlightedWordIndex;
            _highlightAnimation?.Trigger();
        }
        
        // Get highlight animation value and update
        var highlightOpacity = _highlightAnimation?.Value ?? 1f;
        _highlightAnimation?.Update(deltaTime);

        // The pivot is the top-left of the block's layout; clamping keeps the visible text inside
        // the screen minus padding.
        var pivotPoint = ClampToScreen(CalculatePivotPoint());

        // Apply scale animation (e.g., pulse/bounce) around the text center
        if (scale != 1f)
        {
            // Scaling happens around the block's centre. Example: pivot (100, 500) with a 400 by
            // 80 block scales about (300, 540).
            float centerX = pivotPoint.X + _textBlock.MeasuredWidth / 2f;
            float centerY = pivotPoint.Y + _textBlock.MeasuredHeight / 2f;
            canvas.Translate(centerX, centerY);
            canvas.Scale(scale, scale);
            canvas.Translate(-centerX, -centerY);
        }
        
        if (Transform.Rotation != 0f)
        {
            RotateCanvas(canvas, pivotPoint);
        }

        // A background pass runs when there is a border or a fill color; without a fill it paints
        // transparent and only the border shows.
        if (_options.BorderWidth > 0 || _options.BackgroundColor != null)
        {
            DrawBackgroundArea(canvas, pivotPoint);
        }

        if (!highlightArea.IsEmpty)
        {
            DrawHighlightArea(canvas, pivotPoint, highlightArea, highlightOpacity);
        }

        // The shadow is drawn under the text but over the background and highlight box.
        if (Shadow != null && Shadow.Color.Alpha > 0)
        {
            DrawCachedShadow(canvas, pivotPoint, subtitle);
        }

        PaintText(canvas, pivotPoint);
    }

    /// <summary>
    /// Also used to render into the shadow surface, so popping words are part of the shadow.
    /// </summary>
    private void PaintText(SKCanvas canvas, SKPoint pivotPoint)
    {
        PaintTextBlock(canvas, _textBlock, pivotPoint);
        foreach (var word in _poppingWords)
        {
            DrawPoppingWord(canvas, pivotPoint, word);
        }
    }

    /// <summary>
    /// With an outer stroke the block is painted twice: first with the widened halo, then with the
    /// normal halo and fill on top. Example: stroke 2 and outer stroke 4 give a first-pass halo
    /// width of 6.
    /// </summary>
    private void PaintTextBlock(SKCanvas canvas, TextBlock block, SKPoint position)
    {
        if (_options.OuterStrokeWidth > 0)
        {
            ApplyOuterStroke();
            block.Paint(canvas, position);
            RestoreInnerStroke();
        }
        block.Paint(canvas, position);
    }

    /// <summary>
    /// Draws the text's drop shadow from an image cached to a bitmap.
    /// </summary>
    /// <remarks>
    /// The drop shadow filter is applied once per change of the layer's content;
    /// the resulting image is reused on the following frames.
    /// </remarks>
    private void DrawCachedShadow(SKCanvas canvas, SKPoint pivotPoint, Subtitle subtitle)
    {
        // Blur is halved into the sigma used for both axes.
        float sigma = Shadow!.Blur / 2f;

        // Bounds of the layer including the shadow,
        var textBounds = GetTextContentBounds();
        // Padding covers strokes, about three sigmas of blur, the largest offset and half a font
        // size. Example: stroke 2, blur 8 (sigma 4, so 12), offsets 3 and 5 (so 5), font 40 (so
        // 20) give pad 39.
        float pad = _options.StrokeWidth + _options.OuterStrokeWidth
                    + sigma * 3f
                    + Math.Max(Math.Abs(Shadow.OffsetX), Math.Abs(Shadow.OffsetY))
                    + _defaultStyle.FontSize * 0.5f;

        // Rounded out to whole pixels because the bounds size the offscreen surface.
        var textBoundsOnCanvas = SKRectI.Ceiling(new SKRect(
            pivotPoint.X + textBounds.Left - pad,
            pivotPoint.Y + textBounds.Top - pad,
            pivotPoint.X + textBounds.Right + pad,
            pivotPoint.Y + textBounds.Bottom + pad));
        // A zero-sized area cannot back a surface, so no shadow is drawn.
        if (textBoundsOnCanvas.Width <= 0 || textBoundsOnCanvas.Height <= 0)
            return;

        string key = BuildShadowKey(subtitle, pivotPoint, textBoundsOnCanvas);
        if (_shadowImage == null || key != _shadowKey)
        {
            // Created once, so offset, blur, color and Opacity are captured the first time a
            // shadow is rendered.
            _shadowPaint ??= new SKPaint
            {
                ImageFilter = SKImageFilter.CreateDropShadowOnly(
                    Shadow.OffsetX, Shadow.OffsetY, sigma, sigma,
                    Shadow.Color.WithAlpha((byte)(Shadow.Color.Alpha * Opacity)))
            };

            // The surface covers only the padded text area, not the whole screen.
            using var surface = SKSurface.Create(new SKImageInfo(
                textBoundsOnCanvas.Width, textBoundsOnCanvas.Height,
                SKColorType.Rgba8888, SKAlphaType.Premul));
            if (surface == null)
                return;
            var shadowCanvas = surface.Canvas;
            shadowCanvas.Clear(SKColors.Transparent);
            // Accumulate the whole layer into one image and blur it once, rather than blurring each glyph.
            shadowCanvas.Translate(-textBoundsOnCanvas.Left, -textBoundsOnCanvas.Top);
            // On Restore the layer is filtered through the drop-shadow-only filter, so only the
            // shadow of the text reaches the surface.
            shadowCanvas.SaveLayer(_shadowPaint);
            PaintText(shadowCanvas, pivotPoint);
            shadowCanvas.Restore();

            _shadowImage?.Dispose(); // only dispose the cached one once the new one is safely built
            // The snapshot is kept and redrawn until the key changes.
            _shadowImage = surface.Snapshot();
            _shadowKey = key;
        }

        canvas.DrawImage(_shadowImage, textBoundsOnCanvas.Left, textBoundsOnCanvas.Top);
    }

    // Everything that could change how the text looks — the text, what is highlighted, font size, position, etc.
    // Any change in the key invalidates the cached shadow.
    private string BuildShadowKey(Subtitle subtitle, SKPoint pivotPoint, SKRectI bounds)
    {
        // Colors and shadow settings are not part of the key; only text, layout and pop state
        // rebuild the cached image.
        var key = new StringBuilder()
            .Append(subtitle.Text).Append('|')
            .Append(_currentHighlightedWordIndex).Append('|')
            .Append(_defaultStyle.FontSize).Append('|')
            .Append(pivotPoint.X).Append(',').Append(pivotPoint.Y).Append('|')
            .Append(bounds.Left).Append(',').Append(bounds.Top).Append(',')
            .Append(bounds.Width).Append(',').Append(bounds.Height);
        // Pop progress changes every frame while a word pops, so the shadow is rebuilt on each of
        // those frames.
        foreach (var w in _poppingWords)
            key.Append('|').Append(w.LineIndex).Append(':').Append(w.X).Append(':').Append(w.Progress);
        return key.ToString();
    }

    // Pop keyframes: grows and fades in up to 0.6 of the progress, overshooting in size, then settles at full size.
    private static (float Scale, float Opacity) PopKeyframes(float progress)
    {
        // The curve's 1.2 control value lets the ease pass above 1, which gives the size
        // overshoot.
        float Ease(float p) => TimeFunctions.CubicBezier(0.2f, 0.9f, 0.3f, 1.2f, p);
        // Example: progress 0.3 eases 0.5 of phase one, so scale is 0.4 + 0.75 × e and opacity is
        // e; at e = 1 the scale reaches 1.15.
        if (progress < 0.6f)
        {
            float e = Ease(progress / 0.6f);
            // Opacity is clamped because an overshooting ease can go past 1.
            return (0.4f + 0.75f * e, Math.Clamp(e, 0f, 1f));
        }
        else
        {
            // Second phase eases the scale from 1.15 back to 1.0 while opacity stays full.
            float e = Ease((progress - 0.6f) / (1f - 0.6f));
            return (1.15f + (1.0f - 1.15f) * e, 1f);
        }
    }

    private void DrawPoppingWord(SKCanvas canvas, SKPoint pivotPoint, PoppingWord word)
    {
        var (scale, opacity) = PopKeyframes(word.Progress);
        // Invisible words are skipped, and so is a stored line index that no longer exists in the
        // current layout.
        if (opacity <= 0 || word.LineIndex < 0 || word.LineIndex >= _textBlock.Lines.Count) return;

        // using an additional TextBlock to measure and draw only 1 word at a time, as RichTextKit doesn't do that on its own.
        // Having guaranteed measurements from the same exact instance as drawn onto the canvas.
        _wordBlock ??= new TextBlock { Alignment = Topten.RichTextKit.TextAlignment.Left, FontMapper = _textBlock.FontMapper };
        _wordBlock.Clear();
        _wordBlock.AddText(word.Text, word.Style);

        var line = _textBlock.Lines[word.LineIndex];
        var wordLine = _wordBlock.Lines[0];

        // Baselines are aligned: y is the line's top plus its baseline minus the word block's own
        // baseline, so the word matches its hidden placeholder.
        var paintPosition = new SKPoint(
            pivotPoint.X + word.X,
            pivotPoint.Y + line.YCoord + line.BaseLine - wordLine.BaseLine);

        // The word is scaled about the centre of its slot in the line, so it grows in place.
        float wordCenterX = pivotPoint.X + word.X + word.Width / 2f;
        float wordCenterY = pivotPoint.Y + line.YCoord + line.Height / 2f;

        canvas.Save();
        canvas.Translate(wordCenterX, wordCenterY);
        canvas.Scale(scale);
        canvas.Translate(-wordCenterX, -wordCenterY);

        // A separate layer is used only while fading, so the fill and halo fade together as one
        // image.
        bool useAlphaLayer = opacity < 1f;
        if (useAlphaLayer)
        {
            _popAlphaPaint ??= new SKPaint();
            // Only the alpha of this paint matters; it sets the layer's opacity when the layer is
            // restored.
            _popAlphaPaint.Color = SKColors.Black.WithAlpha((byte)(255 * opacity));
            // Bounds pad the visual by stroke + headroom for the ~scale-1.15 visible bounce.
            float pad = _options.StrokeWidth + _options.OuterStrokeWidth + line.Height * 0.25f;
            var popBounds = new SKRect(
                pivotPoint.X + word.X - pad,
                pivotPoint.Y + line.YCoord - pad,
                pivotPoint.X + word.X + word.Width + pad,
                pivotPoint.Y + line.YCoord + line.Height + pad);
            canvas.SaveLayer(popBounds, _popAlphaPaint);
        }

        PaintTextBlock(canvas, _wordBlock, paintPosition);

        if (useAlphaLayer)
            canvas.Restore();

        canvas.Restore();
    }

    private void InitializeTextBlock(FontResource resource)
    {
        // Colors get their opacity alpha before any style copies them.
        UpdateColors();
        
        // Text wraps at the screen width.
        _textBlock = new TextBlock
        {
            Alignment = _options.TextAlignment,
            MaxWidth = _screenWidth,
        };

        // A custom mapper is set only when the font resource carries its own typeface.
        if (resource.HasCustomTypeface)
        {
            var mapper = new CustomFontMapper();
            mapper.RegisterFromFontResource(resource);
            _textBlock.FontMapper = mapper;
        }

        _defaultStyle = new Topten.RichTextKit.Style
        {
            FontFamily = resource.FontDescription.Font,
            FontSize = resource.FontDescription.Size,
            FontWeight = resource.FontDescription.Weight,
            FontItalic = resource.FontDescription.IsItalic,
            TextColor = _options.Color,
            LetterSpacing = _options.LetterSpacing
        };

        // The halo starts at the inner stroke; with only an outer stroke its width is the
        // StrokeWidth value.
        if (_options.StrokeWidth > 0 || _options.OuterStrokeWidth > 0)
        {
            _defaultStyle.HaloColor = _options.StrokeColor ?? _options.Color;
            _defaultStyle.HaloWidth = _options.StrokeWidth;
        }
        
        if (HighlightOptions != null)
        {
            // The highlight style is derived from the default style with the highlight overrides
            // applied.
            _highlightStyle = _defaultStyle.Modify(
                fontSize: (float?)HighlightOptions.FontSize,
                fontWeight: HighlightOptions.FontWeight,
                textColor: HighlightOptions.Color,
                haloColor: HighlightOptions.StrokeColor,
                haloWidth: (float?)HighlightOptions.StrokeWidth);
        }

        // Hidden copies of both styles exist only in pop mode, which uses them for placeholders.
        if (HighlightMode == HighlightMode.Pop)
        {
            // Hidden style: transparent fill and halo so non-popping words take space but stay invisible.
            _hiddenStyle = _defaultStyle.Modify(
                textColor: SKColors.Transparent,
                haloColor: SKColors.Transparent);
            _hiddenHighlightStyle = (_highlightStyle ?? _defaultStyle).Modify(
                textColor: SKColors.Transparent,
                haloColor: SKColors.Transparent);
        }
    }

    /// <summary>
    /// Mutates the shared styles in place; it must be followed by RestoreFontSizeScale with the
    /// same scale.
    /// </summary>
    private void ApplyFontSizeScale(float scale)
    {
        _defaultStyle.FontSize = _defaultStyle.FontSize * scale;
        if (_highlightStyle != null)
            _highlightStyle.FontSize = _highlightStyle.FontSize * scale;
    }

    /// <summary>
    /// Divides by the same factor that was applied; float rounding can leave a tiny difference.
    /// </summary>
    private void RestoreFontSizeScale(float scale)
    {
        _defaultStyle.FontSize = _defaultStyle.FontSize / scale;
        if (_highlightStyle != null)
            _highlightStyle.FontSize = _highlightStyle.FontSize / scale;
    }

    /// <summary>
    /// The first paint pass uses a halo as wide as outer plus inner stroke, so the outer ring
    /// extends beyond the inner one.
    /// </summary>
    private void ApplyOuterStroke()
    {
        _defaultStyle.HaloColor = _options.OuterStrokeColor ?? _options.Color;
        _defaultStyle.HaloWidth = _options.OuterStrokeWidth + _options.StrokeWidth;

        if (_highlightStyle != null)
        {
            // Highlight widths and color fall back to the main options when HighlightOptions
            // leaves them unset.
            var strokeWidth = HighlightOptions?.StrokeWidth ?? _options.StrokeWidth;
            var outerStrokeWidth = HighlightOptions?.OuterStrokeWidth ?? _options.OuterStrokeWidth;
            
            _highlightStyle.HaloColor = HighlightOptions?.OuterStrokeColor ?? _options.OuterStrokeColor ?? _options.Color;
            _highlightStyle.HaloWidth = outerStrokeWidth + strokeWidth;
        }
    }

    /// <summary>
    /// Puts halos back to what InitializeTextBlock set; with no inner stroke the width becomes 0 so
    /// the outer ring does not linger.
    /// </summary>
    private void RestoreInnerStroke()
    {
        if (_options.StrokeWidth > 0)
        {
            _defaultStyle.HaloColor = _options.StrokeColor ?? _options.Color;
            _defaultStyle.HaloWidth = _options.StrokeWidth;
        }
        else
        {
            _defaultStyle.HaloWidth = 0;
        }

        if (_highlightStyle != null)
        {
            var strokeWidth = HighlightOptions?.StrokeWidth ?? _options.StrokeWidth;
            if (strokeWidth > 0)
            {
                _highlightStyle.HaloColor = HighlightOptions?.StrokeColor ?? _options.StrokeColor ?? _options.Color;
                _highlightStyle.HaloWidth = strokeWidth;
            }
            else
            {
                _highlightStyle.HaloWidth = 0;
            }
        }
    }

    /// <summary>
    /// Replaces each color's existing alpha with the opacity. Example: Opacity 0.5 gives 127 after
    /// truncation.
    /// </summary>
    private void UpdateColors()
    {
        byte alpha = (byte)(255 * Opacity);

        // Update main text colors
        _options.Color = _options.Color.WithAlpha(alpha);
        if (_options.StrokeColor != null)
            _options.StrokeColor = _options.StrokeColor.Value.WithAlpha(alpha);
        if (_options.OuterStrokeColor != null)
            _options.OuterStrokeColor = _options.OuterStrokeColor.Value.WithAlpha(alpha);
        if (_options.BorderColor != null)
            _options.BorderColor = _options.BorderColor.Value.WithAlpha(alpha);
        if (_options.BackgroundColor != null)
            _options.BackgroundColor = _options.BackgroundColor.Value.WithAlpha(alpha);

        // Update highlight colors if highlight options exist
        if (HighlightOptions != null)
        {
            if (HighlightOptions.OuterStrokeColor != null)
                HighlightOptions.OuterStrokeColor = HighlightOptions.OuterStrokeColor.Value.WithAlpha(alpha);
            if (HighlightOptions.Color != null)
                HighlightOptions.Color = HighlightOptions.Color.Value.WithAlpha(alpha);
            if (HighlightOptions.StrokeColor != null)
                HighlightOptions.StrokeColor = HighlightOptions.StrokeColor.Value.WithAlpha(alpha);
            if (HighlightOptions.BorderColor != null)
                HighlightOptions.BorderColor = HighlightOptions.BorderColor.Value.WithAlpha(alpha);
            if (HighlightOptions.BackgroundColor != null)
                HighlightOptions.BackgroundColor = HighlightOptions.BackgroundColor.Value.WithAlpha(alpha);
        }
    }
    
    /// <summary>
    /// With Justify the visible text is centred on the transform point. Example: X 540, text mid-x
    /// 200 and height 100 give a pivot of (340, Y - 50). Otherwise the transform point is the
    /// top-left.
    /// </summary>
    private SKPoint CalculatePivotPoint()
    {
        if (_options.Justify)
        {
            var textBounds = GetTextContentBounds();
            return new SKPoint(
                Transform.X - textBounds.MidX,
                Transform.Y - _textBlock.MeasuredHeight / 2);
        }

        return new SKPoint(Transform.X, Transform.Y);
    }

    /// <summary>
    /// Example: screen width 1080, padding 20 and visible text spanning 0 to 400 keep the pivot's x
    /// between 20 and 660.
    /// </summary>
    private SKPoint ClampToScreen(SKPoint pivotPoint)
    {
        var textBounds = GetTextContentBounds();
        var height = _textBlock.MeasuredHeight;

        float minX = _options.PaddingX - textBounds.Left;
        float minY = _options.PaddingY;

        float maxX = _screenWidth - textBounds.Right - _options.PaddingX;
        float maxY = _screenHeight - height - _options.PaddingY;

        // When the text is wider or taller than the space, max is raised to min and the text is
        // pinned at the left or top padding.
        maxX = Math.Max(minX, maxX);
        maxY = Math.Max(minY, maxY);
        
        return new SKPoint(
            Math.Clamp(pivotPoint.X, minX, maxX),
            Math.Clamp(pivotPoint.Y, minY, maxY));
    }

    private void RotateCanvas(SKCanvas canvas, SKPoint point)
    {
        canvas.RotateDegrees(Transform.Rotation, point.X, point.Y);
    }

    private void DrawBackgroundArea(SKCanvas canvas, SKPoint pivotPoint)
    {
        _backgroundPaint ??= new SKPaint { IsAntialias = true };
        _backgroundPaint.Style = SKPaintStyle.Fill;
        // Without a background color the fill is transparent.
        _backgroundPaint.Color = _options.BackgroundColor ?? SKColor.Empty;

        // The box surrounds the visible text (trailing spaces excluded) plus padding.
        using var rectangle = CalculateRectangleArea(GetTextContentBounds(), pivotPoint, _options.PaddingX,
            _options.PaddingY, _options.BorderRadius);

        canvas.DrawPath(rectangle, _backgroundPaint);

        if (_options.BorderWidth > 0)
        {
            _borderPaint ??= new SKPaint { IsAntialias = true };
            _borderPaint.Style = SKPaintStyle.Stroke;
            _borderPaint.Color = _options.BorderColor ?? SKColor.Empty;
            _borderPaint.StrokeWidth = _options.BorderWidth;

            canvas.DrawPath(rectangle, _borderPaint);
        }
    }

    /// <summary>
    /// Horizontal extent covers all runs except trailing whitespace; vertical extent is the block's
    /// full measured height.
    /// </summary>
    private SKRect GetTextContentBounds()
    {
        float minX = float.MaxValue, maxX = float.MinValue;
        foreach (var line in _textBlock.Lines)
            foreach (var run in line.Runs)
                if (run.RunKind != FontRunKind.TrailingWhitespace)
                {
                    minX = Math.Min(minX, run.XCoord);
                    maxX = Math.Max(maxX, run.XCoord + run.Width);
                }

        // No qualifying runs (for example empty or all-space text) leaves min above max, so the
        // whole measured block is used.
        if (minX > maxX) return SKRect.Create(_textBlock.MeasuredWidth, _textBlock.MeasuredHeight);
        return new SKRect(minX, 0, maxX, _textBlock.MeasuredHeight);
    }

    private void DrawHighlightArea(SKCanvas canvas, SKPoint pivotPoint, SKRect highlightArea,
        float highlightOpacity = 1f)
    {
        // A highlight rectangle is only produced when a highlight style exists, which requires
        // HighlightOptions.
        if (HighlightOptions == null) return;

        _highlightPaint ??= new SKPaint { IsAntialias = true };
        _highlightPaint.Style = SKPaintStyle.Fill;
        var baseColor = HighlightOptions.BackgroundColor ?? SKColor.Empty;
        // The background's own alpha is multiplied by the highlight animation value, fading the
        // box in.
        _highlightPaint.Color = baseColor.WithAlpha((byte)(baseColor.Alpha * highlightOpacity));

        using var rectangle = CalculateRectangleArea(highlightArea, pivotPoint, HighlightOptions.PaddingX,
            HighlightOptions.PaddingY, HighlightOptions.BorderRadius);

        canvas.DrawPath(rectangle, _highlightPaint);

        if (HighlightOptions.BorderWidth > 0)
        {
            _highlightBorderPaint ??= new SKPaint { IsAntialias = true };
            _highlightBorderPaint.Style = SKPaintStyle.Stroke;
            _highlightBorderPaint.Color = HighlightOptions.BorderColor ?? SKColor.Empty;
            _highlightBorderPaint.StrokeWidth = HighlightOptions.BorderWidth;

            canvas.DrawPath(rectangle, _highlightBorderPaint);
        }
    }
    
    /// <summary>
    /// Builds a padded rectangle around the bounds with four cubic corners, offset by the pivot.
    /// </summary>
    private static SKPath CalculateRectangleArea(SKRect textBounds, SKPoint pivotPoint, int paddingX = 0, int paddingY = 0, int borderRadius = 0)
    {
        const int border = 0;
        
        var topLeftX = pivotPoint.X - paddingX + textBounds.Left - border;
        var topLeftY = pivotPoint.Y - paddingY + textBounds.Top - border;
        var topRightX = pivotPoint.X + textBounds.Right + paddingX + border;
        var topRightY = pivotPoint.Y - paddingY + textBounds.Top - border;
        var bottomLeftX = pivotPoint.X - paddingX + textBounds.Left - border;
        var bottomLeftY = pivotPoint.Y + textBounds.Bottom + paddingY + border;
        var bottomRightX = pivotPoint.X + textBounds.Right + paddingX + border;
        var bottomRightY = pivotPoint.Y + textBounds.Bottom + paddingY + border;

        // Radii are capped at half the padded size so corners never overlap. Example: width 100
        // with padding 10 caps the radius at 60.
        var radiusX = Math.Min(borderRadius, (textBounds.Width + paddingX * 2) / 2);
        var radiusY = Math.Min(borderRadius, (textBounds.Height + paddingY * 2) / 2);

        // Control points sit this fraction of the radius away from each corner point.
        const float roundingSize = 0.44771522f;

        var path = new SKPath();
        path.MoveTo(new SKPoint(topLeftX, topLeftY + radiusY));
        
        path.CubicTo(
            new SKPoint(topLeftX, topLeftY + roundingSize * radiusY),
            new SKPoint(topLeftX + roundingSize * radiusX, topLeftY),
            new SKPoint(topLeftX + radiusX, topLeftY));
        
        path.LineTo(new SKPoint(topRightX - radiusX, topRightY));
        
        path.CubicTo(
            new SKPoint(topRightX - roundingSize * radiusX, topRightY),
            new SKPoint(topRightX, topRightY + roundingSize * radiusY),
            new SKPoint(topRightX, topRightY + radiusY));
        
        path.LineTo(new SKPoint(bottomRightX, bottomRightY - radiusY));

        path.CubicTo(
            new SKPoint(bottomRightX, bottomRightY - roundingSize * radiusY),
            new SKPoint(bottomRightX - roundingSize * radiusX, bottomRightY),
            new SKPoint(bottomRightX - radiusX, bottomRightY));
        
        path.LineTo(new SKPoint(bottomLeftX + radiusX, bottomLeftY));
        
        path.CubicTo(
            new SKPoint(bottomLeftX + roundingSize * radiusX, bottomLeftY),
            new SKPoint(bottomLeftX, bottomLeftY - roundingSize * radiusY),
            new SKPoint(bottomLeftX, bottomLeftY - radiusY));

        path.LineTo(new SKPoint(topLeftX, topLeftY + radiusY));
        
        path.Close();

        return path;
    }

    /// <summary>
    /// Returns the highlight rectangle in block coordinates, or empty when no box should be drawn;
    /// the highlighted index and pop list are reset first.
    /// </summary>
    private SKRect AddPhrasesToRenderingQueue(Subtitle subtitle)
    {
        _currentHighlightedWordIndex = -1;
        _poppingWords.Clear();
        
        if (HighlightMode == HighlightMode.None)
        {
            _textBlock.AddText(subtitle.Text, _defaultStyle);
            return SKRect.Empty;
        }
        
        if (HighlightMode == HighlightMode.Simple)
        {
            return ProcessWordsWithSimpleMode(subtitle);
        }
        
        if (HighlightMode == HighlightMode.Advanced)
        {
            return ProcessWordsWithAdvancedMode(subtitle);
        }

        if (HighlightMode == HighlightMode.Pop)
        {
            ProcessWordsWithPopMode(subtitle);
            return SKRect.Empty;
        }
        
        // Any mode value outside the four handled ones throws here on the first draw.
        throw new NotImplementedException("Requested highlight mode not supported: " + HighlightMode);
    }

    private SKRect ProcessWordsWithSimpleMode(Subtitle subtitle)
    {
        if (_highlightStyle == null)
        {
            _textBlock.AddText(subtitle.Text, _defaultStyle);
            return SKRect.Empty;
        }
        
        // Splits after each whitespace or '+' character, keeping the separator on the preceding
        // piece. Example: "Hello world" becomes "Hello " and "world".
        var words = Regex.Split(subtitle.Text, @"(?<=[\s+])");
        // The highlight moves evenly through the pieces by elapsed fraction. Example: 4 pieces,
        // start 0, end 2 s, now 1.2 s gives 0.6 × 4 = 2.4, so index 2. The result is clamped into
        // range.
        int highlightedIndex = Math.Clamp(
            (int) Math.Floor(((_startFrom + _currentTimestamp - subtitle.Start) / (subtitle.End - subtitle.Start)) *
                       words.Length), 0, words.Length - 1);

        _currentHighlightedWordIndex = highlightedIndex;

        int highlightStart = 0, highlightEnd = 0;

        for (int i = 0; i < words.Length; i++)
        {
            var isWordHighlighted = i == highlightedIndex;
            var word = words[i];
            
            if (isWordHighlighted)
            {
                // Highlight start and end are character offsets in the block, taken before and
                // after the highlighted piece is added.
                highlightStart = _textBlock.Length;
                
                _textBlock.AddText(word, _highlightStyle);
                
                highlightEnd = _textBlock.Length;

                // Trailing whitespace is removed from the end offset so the box stops at the last
                // visible character.
                foreach (var c in word.Reverse())
                {
                    if (char.IsWhiteSpace(c))
                        highlightEnd--;
                    else
                        break;
                }
            }
            else
            {
                _textBlock.AddText(word, _defaultStyle);
            }
        }

        if (highlightEnd <= 0) return SKRect.Empty;

        // The property is read only for its side effect, so layout is in place before caret
        // queries.
        _ = _textBlock.FontRuns;
        
        var entryCaret = _textBlock.GetCaretInfo(new CaretPosition(highlightStart));
        var exitCaret = _textBlock.GetCaretInfo(new CaretPosition(highlightEnd, true));

        // Use exit's top (line below when the Highlight wraps), but entry's width (line span when the Highlight wraps).
        return SKRect.Create(
            new SKPoint(entryCaret.CaretXCoord, exitCaret.CaretRectangle.Top),
            new SKSize(exitCaret.CaretXCoord - entryCaret.CaretXCoord, exitCaret.CaretRectangle.Height));
    }

    private SKRect ProcessWordsWithAdvancedMode(Subtitle subtitle)
    {
        // Advanced mode needs per-word timings; without them the text is highlighted by even time
        // slices.
        if (subtitle.Words == null || subtitle.Words.Count == 0)
        {
            // Fallback to simple mode
            return ProcessWordsWithSimpleMode(subtitle);
        }

        if (_highlightStyle == null)
        {
            _textBlock.AddText(subtitle.Text, _defaultStyle);
            return SKRect.Empty;
        }

        var currentTime = _startFrom + _currentTimestamp;
        int highlightStartIndex = 0, highlightEndIndex = 0;

        for (int i = 0; i < subtitle.Words.Count; i++)
        {
            var word = subtitle.Words[i];
            var isLastWord = i == subtitle.Words.Count - 1;
            // A word is highlighted from its start until its end, and the last word stays
            // highlighted after its end. If timings overlap, the later word wins the index.
            var isWordHighlighted = currentTime >= word.Start && (currentTime < word.End || isLastWord);

            // Add space before word if not first
            var textToAdd = i > 0 ? " " + word.Text : word.Text;

            if (isWordHighlighted)
            {
                _currentHighlightedWordIndex = i;
                // Add highlighted word (with space prefix)
                if (i > 0)
                {
                    // The separating space goes in the default style so the highlight box starts
                    // at the word itself.
                    _textBlock.AddText(" ", _defaultStyle);
                }
                highlightStartIndex = _textBlock.Length;
                _textBlock.AddText(word.Text, _highlightStyle);
                highlightEndIndex = _textBlock.Length;
            }
            else
            {
                // Unhighlighted words carry their leading space in the same run.
                _textBlock.AddText(textToAdd, _defaultStyle);
            }
        }

        // An end offset of 0 means no word was highlighted, so no box is drawn.
        if (highlightEndIndex <= 0) return SKRect.Empty;

        _ = _textBlock.FontRuns;

        var entryCaret = _textBlock.GetCaretInfo(new CaretPosition(highlightStartIndex));
        var exitCaret = _textBlock.GetCaretInfo(new CaretPosition(highlightEndIndex, true));

        // Use exit's top (line below when the Highlight wraps), but entry's width (line span when the Highlight wraps).
        return SKRect.Create(
            new SKPoint(entryCaret.CaretXCoord, exitCaret.CaretRectangle.Top),
            new SKSize(exitCaret.CaretXCoord - entryCaret.CaretXCoord, exitCaret.CaretRectangle.Height));
    }

    /// <summary>
    /// Fills the block with visible finished words and invisible placeholders, and records the
    /// words still popping for DrawPoppingWord.
    /// </summary>
    private void ProcessWordsWithPopMode(Subtitle subtitle)
    {
        if (subtitle.Words == null || subtitle.Words.Count == 0)
        {
            // In this fallback the simple-mode rectangle is dropped, because the caller returns an
            // empty rectangle for pop mode.
            ProcessWordsWithSimpleMode(subtitle);
            return;
        }

        var currentTime = _startFrom + _currentTimestamp;
        // Pop duration comes from HighlightOptions.PopDurationMs, with a minimum of 1 ms.
        double popMs = Math.Max(1, HighlightOptions?.PopDurationMs ?? 260);
        var pendingPops = new List<(int Start, int End, string Text, Topten.RichTextKit.Style Style, float Progress)>();

        for (int i = 0; i < subtitle.Words.Count; i++)
        {
            var word = subtitle.Words[i];
            var isLast = i == subtitle.Words.Count - 1;
            // A started word is current until its end; the last word stays current once started.
            bool started = currentTime >= word.Start;
            bool isCurrent = started && (currentTime < word.End || isLast);

            if (isCurrent) _currentHighlightedWordIndex = i;

            // Allow a simple space for readability between words on the same line.
            if (i > 0) _textBlock.AddText(" ", _defaultStyle);

            var activeStyle = (isCurrent && _highlightStyle != null) ? _highlightStyle : _defaultStyle;
            // The hidden style mirrors the active one so the placeholder takes exactly the space
            // the visible word will take.
            var hiddenStyle = (isCurrent && _highlightStyle != null) ? _hiddenHighlightStyle! : _hiddenStyle!;

            double elapsed = (currentTime - word.Start).TotalMilliseconds;
            // Example: with 260 ms, a word that started 130 ms ago is in its pop at progress 0.5;
            // after 260 ms it is drawn normally in the block.
            bool inPop = started && elapsed < popMs;

            int runStart = _textBlock.Length;
            // Words not yet started or still popping take their space in the layout but stay hidden.
            _textBlock.AddText(word.Text, (started && !inPop) ? activeStyle : hiddenStyle);

            if (inPop)
                pendingPops.Add((runStart, _textBlock.Length, word.Text, activeStyle, (float)(elapsed / popMs)));
        }

        if (pendingPops.Count == 0) return;

        // Forces layout before measuring caret positions.
        _ = _textBlock.FontRuns;

        // Containing layout + per-run glyph X so it can be re-rastered scaled/opaque on top later.
        foreach (var pop in pendingPops)
        {
            var entry = _textBlock.GetCaretInfo(new CaretPosition(pop.Start));
            var exit = _textBlock.GetCaretInfo(new CaretPosition(pop.End, true));
            // Line index and caret x positions put the popped word exactly over its placeholder;
            // the width is the distance between entry and exit carets.
            _poppingWords.Add(new PoppingWord(pop.Text, pop.Style, entry.LineIndex,
                entry.CaretXCoord, exit.CaretXCoord - entry.CaretXCoord, pop.Progress));
        }
    }

}
