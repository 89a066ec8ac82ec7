/*
 * Renders a blend of two images at a progress value with named float parameters; GreenScreenTool
 * passes one frame as both at progress 1.
 */
using SkiaSharp;

namespace ValtaTo.Core.Transitions;

public readonly struct TransitionParameter
{
    public readonly string Name;
    public readonly float Value;

    public TransitionParameter(string name, float value)
    {
        Name = name;
        Value = value;
    }
}

public abstract class TransitionProvider
{
    public abstract SKImage Process(Shader shader, SKImage from, SKImage to, float progress, TransitionParameter[] parameters);
}
