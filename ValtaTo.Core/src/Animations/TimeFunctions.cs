using System;
using System.Collections.Generic;

namespace ValtaTo.Core.Animations
{
    /// <summary>
    /// Easing functions that map a progress of 0 to 1 onto an eased progress (0 at 0, 1 at 1).
    /// </summary>
    public static class TimeFunctions
    {
        private const float BackOvershoot = 1.70158f;

        private static readonly Dictionary<string, Func<float, float>> _byName = CreateNamed();

        /// <summary>
        /// Finds a time function by a config's name, e.g. "linear", "easeInQuad", "ease-out-bounce"
        /// or a CSS keyword ("ease", "ease-in", ...); case, '-', '_' and spaces are ignored.
        /// Null when no function has the name.
        /// </summary>
        public static Func<float, float>? FindByName(string? name)
        {
            if (name == null)
                return null;

            string key = name.Replace("-", "").Replace("_", "").Replace(" ", "").ToLowerInvariant();
            return _byName.TryGetValue(key, out var function) ? function : null;
        }

        public static float EaseOutElastic(float x) => EaseOut(EaseInElastic)(x);

        /// <summary>
        /// CSS-style cubic Bézier from (0, 0) to (1, 1) with control points (x1, y1) and (x2, y2):
        /// the curve's y where its x equals t. y1 or y2 outside 0..1 overshoot.
        /// </summary>
        public static float CubicBezier(float x1, float y1, float x2, float y2, float t)
        {
            static float Bezier(float p1, float p2, float s) =>
                3 * (1 - s) * (1 - s) * s * p1 + 3 * (1 - s) * s * s * p2 + s * s * s;

            // x rises with s for x1, x2 in 0..1, so the s giving x = t is found by bisection.
            float low = 0f, high = 1f, mid = t;
            for (int i = 0; i < 30; i++)
            {
                mid = (low + high) / 2;
                if (Bezier(x1, x2, mid) < t)
                    low = mid;
                else
                    high = mid;
            }

            return Bezier(y1, y2, mid);
        }

        private static Dictionary<string, Func<float, float>> CreateNamed()
        {
            var named = new Dictionary<string, Func<float, float>>
            {
                ["linear"] = x => x,
                ["ease"] = x => CubicBezier(0.25f, 0.1f, 0.25f, 1f, x),
                ["easein"] = x => CubicBezier(0.42f, 0f, 1f, 1f, x),
                ["easeout"] = x => CubicBezier(0f, 0f, 0.58f, 1f, x),
                ["easeinout"] = x => CubicBezier(0.42f, 0f, 0.58f, 1f, x),
            };

            var families = new Dictionary<string, Func<float, float>>
            {
                ["sine"] = x => 1 - MathF.Cos(x * MathF.PI / 2),
                ["quad"] = x => x * x,
                ["cubic"] = x => x * x * x,
                ["quart"] = x => x * x * x * x,
                ["quint"] = x => x * x * x * x * x,
                ["expo"] = x => x <= 0 ? 0 : MathF.Pow(2, 10 * x - 10),
                ["circ"] = x => 1 - MathF.Sqrt(1 - x * x),
                ["back"] = x => (BackOvershoot + 1) * x * x * x - BackOvershoot * x * x,
                ["elastic"] = EaseInElastic,
                ["bounce"] = x => 1 - BounceOut(1 - x),
            };

            // Each family is given as its ease-in; ease-out mirrors it and ease-in-out joins the two halves.
            foreach (var (family, easeIn) in families)
            {
                named["easein" + family] = easeIn;
                named["easeout" + family] = EaseOut(easeIn);
                named["easeinout" + family] = x => x < 0.5f ? easeIn(2 * x) / 2 : 1 - easeIn(2 - 2 * x) / 2;
            }

            return named;
        }

        private static Func<float, float> EaseOut(Func<float, float> easeIn) => x => 1 - easeIn(1 - x);

        private static float EaseInElastic(float x)
        {
            if (x <= 0) return 0;
            if (x >= 1) return 1;
            return -MathF.Pow(2, 10 * x - 10) * MathF.Sin((x * 10 - 10.75f) * (2 * MathF.PI / 3));
        }

        private static float BounceOut(float x)
        {
            const float n = 7.5625f, d = 2.75f;
            if (x < 1 / d) return n * x * x;
            if (x < 2 / d) return n * (x -= 1.5f / d) * x + 0.75f;
            if (x < 2.5f / d) return n * (x -= 2.25f / d) * x + 0.9375f;
            return n * (x -= 2.625f / d) * x + 0.984375f;
        }
    }
}
