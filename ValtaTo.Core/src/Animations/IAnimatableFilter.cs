namespace ValtaTo.Core.Animations;

/// <summary>
/// A filter or tool that takes its values from the parameters of an animation.
/// </summary>
public interface IAnimatableFilter
{
    void Animate(Animation animation);
}
