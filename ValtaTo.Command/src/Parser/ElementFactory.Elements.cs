/*
 * Builds one timeline Element from a dynamic JSON element description. GetElement reads the fields
 * every element shares (resource, layer, timing, type) and rejects a resourceId that the resource
 * manager does not hold. It then switches on the type string to build a video, audio, text, image,
 * background, transition or subtitles element. Each aspect is parsed by a helper of the same
 * partial class (filters, animation, transform, tools, shadow), and animations are parsed with the
 * factory's video settings. An unmatched type string ends in an ArgumentException.
 */
using Newtonsoft.Json;
using ValtaTo.Core;
using ValtaTo.Core.Animations;
using ValtaTo.Core.Configuration;
using ValtaTo.Core.Elements;
using ValtaTo.Core.Elements.Audio;
using ValtaTo.Core.Elements.Image;
using ValtaTo.Core.Elements.Video;
using ValtaTo.Core.Filters;
using ValtaTo.Core.Tools.Image;
using ValtaTo.Command.Parser.Exceptions;
using SkiaSharp;
using Topten.RichTextKit;

namespace ValtaTo.Command.Parser;

public partial class ElementFactory
{
    /// <summary>
    /// The caller gets a fully configured element or an exception; nothing is returned for invalid
    /// input.
    /// </summary>
    public Element GetElement(dynamic jsonElement)
    {
        string? resourceId = jsonElement.resourceId;
        string? layerId = jsonElement.layerId;
        // Unlike startFrom, the from and to values have no fallback, so every element type must
        // supply them.
        long from = jsonElement.from;
        long to = jsonElement.to;
        // The null-conditional unwrap means a missing startFrom becomes 0, for example an absent
        // key gives (long)0.
        long startFrom = (long)(jsonElement.startFrom?.Value ?? 0);
        string type = jsonElement.type;

        // The lookup is skipped when resourceId is null or empty, so elements that need no
        // resource can omit it.
        if (!string.IsNullOrEmpty(resourceId) && !_resourceManager.Contains(resourceId))
        {
            throw new ResourceNotFoundException($"Transition Resource with id {resourceId} not found");
        }

        switch (type)
        {
            case "videoTrack":
                // A missing playbackSpeed falls back to 1f. The video element takes image filters
                // and the same crop, zoom, flip and green-screen tools as the image case.
                return new VideoTrackElement(layerId, resourceId, from, to, startFrom,
                    playbackSpeed: (float) (jsonElement.playbackSpeed ?? 1f))
                {
                    Filters = ParseFilters<ImageFilter>(jsonElement),
                    Animation = ParseAnimation(jsonElement, _videoSettings),
                    Opacity = (float) (jsonElement.opacity ?? 1f),
                    Transform = ParseTransform(jsonElement),
                    CropTool = ParseCrop(jsonElement),
                    ZoomTool = ParseZoom(jsonElement),
                    FlipTool = ParseFlip(jsonElement),
                    GreenScreenTool = ParseGreenScreen(jsonElement)
                };

            // Audio tracks take only audio filters and an animation; they have no opacity,
            // transform or image tools.
            case "audioTrack":
                return new AudioTrackElement(layerId, resourceId, from, to, startFrom,
                    playbackSpeed: (float) (jsonElement.playbackSpeed ?? 1f))
                {
                    Filters = ParseFilters<AudioFilter>(jsonElement),
                    Animation = ParseAnimation(jsonElement, _videoSettings)
                };

            case "text":
                var rawText = (string) jsonElement.text;
                // Color is the only required text color. Each optional color stays null when its
                // key is absent. Each width, radius and padding falls back to 0, for example a
                // missing strokeWidth gives null, then (int?)null ?? 0, which is 0.
                var textOpts = new TextOptions(rawText, SKColor.Parse((string) jsonElement.color))
                {
                    StrokeWidth = (int?) jsonElement.strokeWidth?.Value ?? 0,
                    StrokeColor = jsonElement.strokeColor?.Value != null ? SKColor.Parse(jsonElement.strokeColor?.Value) : (SKColor?) null,
                    OuterStrokeWidth = (int?) jsonElement.outerStrokeWidth?.Value ?? 0,
                    OuterStrokeColor = jsonElement.outerStrokeColor?.Value != null ? SKColor.Parse(jsonElement.outerStrokeColor?.Value) : (SKColor?) null,
                    BorderWidth = (int?) jsonElement.borderWidth?.Value ?? 0,
                    BorderRadius = (int?) jsonElement.borderRadius?.Value ?? 0,
                    BorderColor = jsonElement.borderColor?.Value != null ? SKColor.Parse(jsonElement.borderColor?.Value) : (SKColor?) null,
                    BackgroundColor = jsonElement.backgroundColor?.Value != null  ? SKColor.Parse(jsonElement.backgroundColor?.Value) : (SKColor?) null,
                    PaddingX = (int?) jsonElement.paddingX?.Value ?? 0,
                    PaddingY = (int?) jsonElement.paddingY?.Value ?? 0,
                    TextAlignment = ParseTextAlignment((string) jsonElement.textAlignment),
                    Justify = ((bool?) jsonElement.justify) ?? false,
                    LetterSpacing = (float?) jsonElement.letterSpacing?.Value ?? 0
                };

                // The transform is passed to the constructor here, while the video and image cases
                // set visual options through initializers.
                var textElement = new TextElement(layerId, resourceId, from, to,
                    textOpts, ParseTransform(jsonElement))
                {
                    Opacity = (float) (jsonElement.opacity ?? 1f),
                    Animation = ParseAnimation(jsonElement, _videoSettings),
                    Shadow = ParseSubtitleShadow(jsonElement)
                };
                return textElement;

            // The image element is configured like the video track but takes no playback speed or
            // start offset.
            case "image":
                var imageElement = new PositionedImageElement(layerId, resourceId, from, to, ParseTransform(jsonElement))
                {
                    Opacity = (float) (jsonElement.opacity ?? 1f),
                    Filters = ParseFilters<ImageFilter>(jsonElement),
                    Animation = ParseAnimation(jsonElement, _videoSettings),
                    CropTool = ParseCrop(jsonElement),
                    ZoomTool = ParseZoom(jsonElement),
                    FlipTool = ParseFlip(jsonElement),
                    GreenScreenTool = ParseGreenScreen(jsonElement)
                };
                return imageElement;

            case "background":
                // Background elements take no resourceId. A missing opacity falls back to 1 and a
                // missing cornerRadius falls back to 0.
                float opacity = (float) (jsonElement.opacity ?? 1f);
                float cornerRadius = (float) (jsonElement.cornerRadius ?? 0f);
                var bgColor = SKColor.Parse((string) jsonElement.color);
                var bgElement = new PositionedBackgroundElement(layerId, from, to,
                    opacity, cornerRadius, bgColor, ParseTransform(jsonElement))
                {
                    Animation = ParseAnimation(jsonElement, _videoSettings)
                };
                return bgElement;

            case "transition":
                // ParseTransition reads the transition's own fields from the same JSON object,
                // after the shared resource check above.
                return ParseTransition(jsonElement);

            case "subtitles":
                // The font comes from a separate fontResourceId, and the resource check above does
                // not cover that id.
                string fontResourceId = (string) jsonElement.fontResourceId;
                // Init with Dummy Defaults to get text options object
                var subtitlesTextOpts = new TextOptions("", SKColor.Parse((string) jsonElement.color))
                {
                    // These defaults mirror the text case option for option, so an option added to
                    // one block needs adding to the other.
                    StrokeWidth = (int?) jsonElement.strokeWidth?.Value ?? 0,
                    StrokeColor = jsonElement.strokeColor?.Value != null ? SKColor.Parse(jsonElement.strokeColor?.Value) : (SKColor?) null,
                    OuterStrokeWidth = (int?) jsonElement.outerStrokeWidth?.Value ?? 0,
                    OuterStrokeColor = jsonElement.outerStrokeColor?.Value != null ? SKColor.Parse(jsonElement.outerStrokeColor?.Value) : (SKColor?) null,
                    BorderWidth = (int?) jsonElement.borderWidth?.Value ?? 0,
                    BorderRadius = (int?) jsonElement.borderRadius?.Value ?? 0,
                    BorderColor = jsonElement.borderColor?.Value != null ? SKColor.Parse(jsonElement.borderColor?.Value) : (SKColor?) null,
                    BackgroundColor = jsonElement.backgroundColor?.Value != null ? SKColor.Parse(jsonElement.backgroundColor?.Value) : (SKColor?) null,
                    PaddingX = (int?) jsonElement.paddingX?.Value ?? 0,
                    PaddingY = (int?) jsonElement.paddingY?.Value ?? 0,
                    TextAlignment = ParseTextAlignment((string) jsonElement.textAlignment),
                    Justify = ((bool?) jsonElement.justify) ?? false,
                    LetterSpacing = (float?) jsonElement.letterSpacing?.Value ?? 0
                };
                // The start offset is read again with the same 0 fallback as startFrom at the top.
                // Subtitle animation, highlight mode and highlight options are set through their
                // own parsers rather than through ParseAnimation.
                var subtitlesElement = new SubtitlesElement(layerId, resourceId, fontResourceId, from, to, subtitlesTextOpts,
                    ParseTransform(jsonElement), (long) (jsonElement.startFrom?.Value ?? 0))
                {
                    HighlightMode = ParseHighlightMode(jsonElement),
                    Opacity = (float) (jsonElement.opacity ?? 1f),
                    HighlightOptions = ParseHighlightOptions(jsonElement),
                    SubtitleAnimation = ParseSubtitleAnimation(jsonElement),
                    Shadow = ParseSubtitleShadow(jsonElement)
                };
                return subtitlesElement;
        }

        // Reached for any type the switch does not match, including a missing type; the message
        // then ends with an empty value.
        throw new ArgumentException($"Unknown element type provided: {type}");
    }
}
