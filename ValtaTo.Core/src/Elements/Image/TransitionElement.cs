/*
 * Draws a shader-driven transition between two frame sources over the element's time span. Each
 * Process call snapshots the canvas drawn so far and asks FromResource and ToResource for their
 * current images. It blends them through the TransitionProvider at the elapsed fraction and draws
 * the result over the canvas. Every image fetched during a call is disposed before the call
 * returns.
 */
using ValtaTo.Core.Configuration;
using ValtaTo.Core.Transitions;
using SkiaSharp;
using System;
using System.Collections.Generic;

namespace ValtaTo.Core.Elements.Image
{
    public class TransitionElement : ImageElement, IUsesMultipleResources
    {
        public TransitionResource FromResource { get; set; } = null!;
        public TransitionResource ToResource { get; set; } = null!;
        public TransitionParameter[] Parameters { get; set; } = null!;

        public IList<string> ResourceIds
        {
            // Only sources that implement IUsesResource contribute ids, so ResourceManager.Link
            // counts the transition as a user of each underlying resource.
            get
            {
                List<string> resourceIds = new();
                if (FromResource is IUsesResource fromUsingResource)
                {
                    resourceIds.Add(fromUsingResource.ResourceId);
                }
                if (ToResource is IUsesResource toUsingResource)
                {
                    resourceIds.Add(toUsingResource.ResourceId);
                }
                return resourceIds;
            }
            set
            {
                // This is not used for TransitionElement, as it does not reference resources directly.
            }
        }

        private Shader _shader;

        private TransitionProvider _transitionProvider;

        private TimeSpan _currentTimestamp;
        private TimeSpan _totalDuration;

        public TransitionElement(string layerId, long from, long to, TransitionProvider transitionProvider, Shader shader) : base(layerId, from, to)
        {
            _transitionProvider = transitionProvider;
            _shader = shader;
            _totalDuration = TimeSpan.FromMilliseconds(to - from);
            Parameters = [];
        }

        public override void Process(Context context, SKCanvas canvas, TimeSpan timestamp, TimeSpan deltaTime)
        {
            SKImage currentFrame = context.CurrentSnapshot();
            SKImage fromFrame = FromResource?.GetImage(context, canvas, _currentTimestamp, deltaTime);

            // Without a from image nothing is drawn and the clock does not advance.
            if (fromFrame == null)
            {
                currentFrame?.Dispose();
                return;
            }

            if (currentFrame != null)
            {
                // Redraws the earlier snapshot, restoring canvas content that FromResource may
                // have painted over while producing its image.
                canvas.DrawImage(currentFrame, 0, 0);
            }

            SKImage toFrame = ToResource?.GetImage(context, canvas, _currentTimestamp, deltaTime);

            if (toFrame == null)
            {
                fromFrame.Dispose();
                currentFrame?.Dispose();
                return;
            }

            _currentTimestamp += deltaTime;

            // Elapsed over total, computed after the advance. With 1000 ms total and 40 ms steps,
            // the first drawn frame is at 0.04 and the 25th at 1.0.
            float progress = 1.0f / ((float)_totalDuration.TotalMilliseconds / (float)_currentTimestamp.TotalMilliseconds);
            SKImage output = _transitionProvider.Process(_shader, fromFrame, toFrame, progress, Parameters);

            canvas.DrawImage(output, 0, 0);

            fromFrame.Dispose();
            toFrame.Dispose();
            output.Dispose();
            currentFrame?.Dispose();
        }

        /// <summary>
        /// The shader and provider are not disposed here.
        /// </summary>
        public override void Dispose()
        {
            FromResource?.Dispose();
            ToResource?.Dispose();
        }
    }
}
