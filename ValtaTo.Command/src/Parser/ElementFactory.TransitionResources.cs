/*
 * Converts one dynamic transition resource description into a typed TransitionResource, picking
 * the concrete class from its "type" string. A non-empty resourceId must already be registered in
 * _resourceManager before any type is handled, so an unknown id fails even for types that never
 * use it. Image and video share the same filter, transform, opacity, crop, zoom, flip and
 * green-screen parsing, while background takes its values through its constructor.
 */
using System;
using System.Linq;
using ValtaTo.Command.Parser.Exceptions;
using ValtaTo.Core;
using ValtaTo.Core.Elements;
using ValtaTo.Core.Elements.Audio;
using ValtaTo.Core.Elements.Image;
using ValtaTo.Core.Filters;
using ValtaTo.Core.Tools.Image;
using ValtaTo.Core.Transitions;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using Topten.RichTextKit;

namespace ValtaTo.Command.Parser
{
    public partial class ElementFactory
    {
        private TransitionResource ParseTransitionResource(dynamic transitionResource)
        {
            var type = (string)transitionResource.type;
            var resourceId = (string)transitionResource.resourceId;

            // A null or empty resourceId skips this lookup, so it is passed on to the image or
            // video constructor as it stands.
            if (!string.IsNullOrEmpty(resourceId) && !_resourceManager.Contains(resourceId))
                throw new ResourceNotFoundException($"Transition Resource with id {resourceId} not found");

            switch (type)
            {
                // Reads no further fields from the description.
                case "previousFrame":
                    return new PreviousFrameTransitionResource()
                    {
                    };

                case "image":
                    // A missing opacity falls back to 1.0; every other property comes from the
                    // shared Parse helpers.
                    var imageTransitionResource = new ImageTransitionResource(resourceId)
                    {
                        Filters = this.ParseFilters<ImageFilter>(transitionResource),
                        Transform = this.ParseTransform(transitionResource),
                        Opacity = (float)(transitionResource.opacity ?? 1.0f),
                        CropTool = ParseCrop(transitionResource),
                        ZoomTool = ParseZoom(transitionResource),
                        FlipTool = ParseFlip(transitionResource),
                        GreenScreenTool = this.ParseGreenScreen(transitionResource),
                    };
                    return imageTransitionResource;

                case "background":
                    // Opacity defaults to 1.0 and cornerRadius to 0.0, but color has no default,
                    // so SKColor.Parse receives whatever string is present.
                    var backgroundTransitionResource = new BackgroundTransitionResource(
                            (float)(transitionResource.opacity ?? 1.0f),
                            (float)(transitionResource.cornerRadius ?? 0.0f),
                            SKColor.Parse((string)transitionResource.color))
                    {
                        Transform = this.ParseTransform(transitionResource)
                    };

                    return backgroundTransitionResource;

                case "video":
                    // A missing startFrom gives null through the null-conditional and becomes 0.
                    var startFrom = (long)(transitionResource.startFrom?.Value ?? 0);
                    var videoTransitionResource = new VideoTransitionResource(
                            resourceId,
                            startFrom,
                            playbackSpeed: (float)(transitionResource.playbackSpeed ?? 1.0f)
                    )
                    {
                        Filters = this.ParseFilters<ImageFilter>(transitionResource),
                        Transform = this.ParseTransform(transitionResource),
                        Opacity = (float)(transitionResource.opacity ?? 1.0f),
                        CropTool = ParseCrop(transitionResource),
                        ZoomTool = ParseZoom(transitionResource),
                        FlipTool = ParseFlip(transitionResource),
                        GreenScreenTool = this.ParseGreenScreen(transitionResource),
                    };
                    return videoTransitionResource;
                default:
                    // Any other type string, including a missing one, lands here and throws
                    // ArgumentException.
                    throw new ArgumentException("Unknown transition resource type provided: " + type);
            }
        }
    }
}
