/*
 * Feeds a transition with frames from a video resource. The first GetImage call clones the
 * registered VideoResource under a unique id and wraps the clone in a VideoTrackElement set up
 * with this object's filters, transform, tools and opacity; later calls reuse it. Each call
 * renders the track onto the shared canvas and returns a snapshot of the whole surface.
 */
using ValtaTo.Core.Animations;
using ValtaTo.Core.Configuration;
using ValtaTo.Core.Elements.Video;
using ValtaTo.Core.Filters;
using ValtaTo.Core.Resources;
using ValtaTo.Core.Tools;
using ValtaTo.Core.Tools.Image;
using SkiaSharp;
using System;
using System.Collections.Generic;

namespace ValtaTo.Core.Elements.Image
{
    public class VideoTransitionResource : TransitionResource, IUsesResource, IImageFilterable, ITransformable, ICroppable
    {
        public VideoTransitionResource(string resourceId, long startFrom = 0, float playbackSpeed = 1f)
        {
            ResourceId = resourceId;
            _startFrom = startFrom;
            _playbackSpeed = playbackSpeed;
        }

        private long _startFrom;
        private float _playbackSpeed;
        private VideoTrackElement _videoTrackElement;
        private VideoResource _clonedResource;

        public IList<ImageFilter> Filters { get; set; } = null!;
        public Transform Transform { get; set; } = null!;
        public string ResourceId { get; set; } = null!;
        public CropTool CropTool { get; set; } = null!;
        public ZoomTool ZoomTool { get; set; } = null!;
        public FlipTool FlipTool { get; set; } = null!;
        public GreenScreenTool GreenScreenTool { get; set; } = null!;
        public float Opacity { get; set; }

        public override SKImage GetImage(Context context, SKCanvas canvas, TimeSpan currentTimestamp, TimeSpan deltaTime)
        {
            if (_videoTrackElement == null)
            {
                VideoResource baseVideoResource = context.ResourceManager.Get<VideoResource>(ResourceId);
                _clonedResource = baseVideoResource.Clone($"{ResourceId}-transition-{Guid.NewGuid():N}");

                // The settings are assigned once here, so later changes to these properties do not
                // reach the track.
                _videoTrackElement = new VideoTrackElement(string.Empty, ResourceId, 0, 0, _startFrom, _playbackSpeed, _clonedResource)
                {
                    Filters = this.Filters,
                    Transform = this.Transform,
                    CropTool = CropTool,
                    ZoomTool = ZoomTool,
                    FlipTool = FlipTool,
                    Opacity = Opacity,
                    GreenScreenTool = GreenScreenTool
                };
            }

            _videoTrackElement.Process(context, canvas, currentTimestamp, deltaTime);
            // Clears any transform the track left on the canvas before later drawing.
            canvas.ResetMatrix();
            // The snapshot is null when the context has no surface.
            return context.CurrentSnapshot();
        }

        public override void Dispose()
        {
            _videoTrackElement?.Dispose();
            // Only the clone is disposed; the registered resource it was copied from stays with
            // the ResourceManager.
            _clonedResource?.Dispose();
        }
    }
}
