using ValtaTo.Core.Transitions;
using SkiaSharp;

namespace ValtaTo.Core.Tools.Image;


/// <summary>
/// A tool used for removing the green/blue screen background from a frame.
/// </summary>
public class GreenScreenTool: ITool
{
    /// <summary>
    /// Similarity between keyed color and base color
    /// </summary>
    public float Similarity { get; set; } = 0.04f;

    /// <summary>
    /// Smoothness of the color blending
    /// </summary>
    public float Smoothness { get; set; } = 0.036f;

    /// <summary>
    /// How much should be the color blended with other color
    /// </summary>
    public float Spill { get; set; } = 0.1f;

    /// <summary>
    /// Key color which transparency should be applied to
    /// </summary>
    public SKColor KeyColor { get; set; }

    private readonly Shader _shader;
    private readonly TransitionProvider _transitionProvider;

    public GreenScreenTool(TransitionProvider transitionProvider, Shader shader, SKColor keyColor)
    {
        _transitionProvider = transitionProvider;
        _shader = shader;
        KeyColor = keyColor;
    }

    public SKImage Apply(SKImage frame)
    {
        // The frame is passed as both source and target at progress 1, so the transition shader
        // acts as a single-image filter.
        return _transitionProvider.Process(_shader, frame, frame, 1, new TransitionParameter[]
        {
            new ("similarity", Similarity),
            new ("smoothness", Smoothness),
            new ("spill", Spill),
            new ("keyColorR", KeyColor.Red / 255f),
            new ("keyColorG", KeyColor.Green / 255f),
            new ("keyColorB", KeyColor.Blue / 255f)
        });
    }
}
