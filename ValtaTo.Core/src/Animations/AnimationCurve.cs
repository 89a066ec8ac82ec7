using System;
using System.Collections.Generic;
using System.Linq;

namespace ValtaTo.Core.Animations
{
    /// <summary>
    /// Keyframed property whose value between two keyframes follows a time function.
    /// </summary>
    public class AnimationCurve
    {
        private readonly List<Keyframe> _keyframes;
        private readonly Func<float, float> _timeFunction;

        public AnimationCurve(List<Keyframe> keyframes, Func<float, float> timeFunction)
        {
            // Keyframes may arrive out of order (the parser appends a time-0 keyframe last).
            _keyframes = keyframes.OrderBy(k => k.Time).ToList();
            _timeFunction = timeFunction;
            Evaluate(0);
        }

        /// <summary>
        /// Value set by the last Evaluate.
        /// </summary>
        public float Value { get; private set; }

        /// <summary>
        /// Sets Value for the progress: the first keyframe's value before it, the last one's after
        /// it, and between two keyframes their values blended by the time function of the local
        /// progress, e.g. 0.75 between keyframes at 0.5 and 1 gives f(0.5).
        /// </summary>
        public void Evaluate(float progress)
        {
            Keyframe first = _keyframes[0];
            Keyframe last = _keyframes[^1];

            if (progress <= first.Time)
            {
                Value = first.Value;
                return;
            }

            if (progress >= last.Time)
            {
                Value = last.Value;
                return;
            }

            int next = _keyframes.FindIndex(k => k.Time > progress);
            Keyframe from = _keyframes[next - 1];
            Keyframe to = _keyframes[next];

            float t = (progress - from.Time) / (to.Time - from.Time);
            Value = from.Value + (to.Value - from.Value) * _timeFunction(t);
        }
    }
}
