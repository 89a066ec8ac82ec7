using Newtonsoft.Json;
using ValtaTo.Core.Animations;
using ValtaTo.Core.Configuration;
using ValtaTo.Command.Parser.Util;

namespace ValtaTo.Command.Parser;

/// <summary>
/// Supplies various functions for the parser to create object instances.
/// </summary>
public partial class ElementFactory
{
    /// <summary>
    /// Inflates an animation into the scene.
    /// </summary>
    /// <param name="jsonElement">Input json element</param>
    /// <returns>Animation from json (if it exists)</returns>
    /// <exception cref="Exception">Thrown if the parsing fails in some way or another</exception>
    private static Animation? ParseAnimation(dynamic jsonElement, VideoSettings videoSettings)
    {
        if (!jsonElement.ContainsKey("animation")) return null;

        var animObj = jsonElement.animation;

        // An explicit null animation block is treated the same as a missing one.
        if (animObj == null)
            return null;

        var animation = new Animation((long)animObj.duration);

        foreach (dynamic parameter in animObj.parameters)
        {
            var param = (string)parameter.parameter;
            // Only x and width scale by frame width, and y and height by frame height; all other
            // properties keep their raw JSON value.
            float ToPixels(float value) => param switch
            {
                "x" or "width" => PercentageConverter.From(videoSettings.Width, value),
                "y" or "height" => PercentageConverter.From(videoSettings.Height, value),
                _ => value
            };
            var keyframesList = new List<Keyframe>();

            bool hasStartKeyframe = false;

            foreach (dynamic keyframe in parameter.keyframes)
            {
                var time = (float)keyframe.time;
                var value = ToPixels((float)keyframe.value);

                // The keyframe is appended in JSON order; a synthesized time-0 keyframe is added
                // after these.
                keyframesList.Add(new Keyframe(time, value));

                if (time == 0)
                    hasStartKeyframe = true;
            }

            // With no keyframe at time 0, a start keyframe is added from the element's own
            // property value, so the curve has a value from the beginning. Opacity falls back to 1
            // and other properties to 0 when the element omits the property; x, y, width and
            // height are converted to pixels like the keyframes above.
            if (!hasStartKeyframe)
            {
                if (param == "opacity")
                    keyframesList.Add(new Keyframe(0, (float)(jsonElement[param] ?? 1)));
                else
                    keyframesList.Add(new Keyframe(0, ToPixels((float)(jsonElement[param] ?? 0))));
            }

            var func = (string)parameter.function;

            var timeFunction = TimeFunctions.FindByName(func);

            // An unknown easing name stops parsing of the whole animation.
            if (timeFunction == null)
                throw new Exception($"Time function with provided name ({func}) not found for animation");

            var curve = new AnimationCurve(keyframesList, timeFunction);
            animation.SetCurve(param, curve);
        }


        return animation;
    }
}
