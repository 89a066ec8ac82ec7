namespace ValtaTo.Core.Elements;

/// <summary>
/// Marks an element that reads several resources; the resource manager links it to each id.
/// </summary>
public interface IUsesMultipleResources
{
    IList<string> ResourceIds { get; set; }
}
