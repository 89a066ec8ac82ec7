namespace ValtaTo.Core.Tools;

/// <summary>
/// Marks a class to be a Tool which can perform calculations on it's configured element using parameters set with Animations.
/// </summary>
public class ITool
{
}
