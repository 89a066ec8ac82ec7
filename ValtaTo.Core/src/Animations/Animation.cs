/*
 * Drives a set of named AnimationCurve objects over a fixed duration in milliseconds. Each Animate
 * call evaluates every curve at the current progress and only then advances the clock by the
 * delta, so the first call evaluates at progress 0. Once progress passes 1, calls do nothing.
 */
using System;
using System.Collections.Generic;

namespace ValtaTo.Core.Animations
{
    public class Animation
    {
        public Animation(long duration)
        {
            _duration = TimeSpan.FromMilliseconds(duration);
            _currentTimestamp = TimeSpan.FromMilliseconds(0);

            _parameters = new Dictionary<string, AnimationCurve>();
        }

        private Dictionary<string, AnimationCurve> _parameters;

        private TimeSpan _currentTimestamp;
        private TimeSpan _duration;

        public void Animate(TimeSpan deltaTime)
        {
            float progress = this.GetProgress();

            if (progress > 1)
            {
                return;
            }

            foreach (AnimationCurve curve in _parameters.Values)
            {
                curve.Evaluate(progress);
            }

            _currentTimestamp += deltaTime;
        }

        public void SetCurve(string parameterName, AnimationCurve curve)
        {
            _parameters[parameterName] = curve;
        }

        public bool HasParameter(string name) => _parameters.ContainsKey(name);

        public float GetParameterValue(string name) => _parameters[name].Value;

        private float GetProgress()
        {
            // Equals elapsed over duration. At 0 elapsed the inner division gives infinity, so the
            // result is 0. Example: 1000 ms duration and 250 ms elapsed give 1 / 4 = 0.25.
            return 1.0f / ((float)_duration.TotalMilliseconds / (float)_currentTimestamp.TotalMilliseconds);
        }
    }
}
