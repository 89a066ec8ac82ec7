namespace ValtaTo.Core.Elements;

/// <summary>
/// Marks something that reads one resource, so the resource manager can link it to that resource.
/// </summary>
public interface IUsesResource
{
    string ResourceId { get; set; }
}
