namespace ValtaTo.Core.Animations;

/// <summary>
/// Marks something whose properties an animation changes every frame.
/// </summary>
public interface IAnimatable
{
    Animation? Animation { get; set; }

    /// <summary>
    /// Copies the animation's current parameter values onto the properties.
    /// </summary>
    void UpdatePropertiesAfterAnimation();
}
