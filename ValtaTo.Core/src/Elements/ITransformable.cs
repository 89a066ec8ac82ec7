namespace ValtaTo.Core.Elements;

/// <summary>
/// Marks something drawn at a position, size and rotation given by its transform.
/// </summary>
public interface ITransformable
{
    Transform Transform { get; set; }
}
