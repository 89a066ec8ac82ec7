/*
 * Base for timeline elements that play audio from a resource: it keeps the resource id, and
 * subclasses produce an AudioFrame for each processed timestamp.
 */
using ValtaTo.Core.Configuration;
using ValtaTo.Core.Resources;

namespace ValtaTo.Core.Elements;

public abstract class AudioElement : Element, IUsesResource
{
    public string ResourceId { get; set; }

    public AudioElement(string layerId, string resourceId, long from, long to) : base(layerId, from, to)
    {
        ResourceId = resourceId;
    }

    public abstract AudioFrame Process(Context context, TimeSpan timestamp, TimeSpan deltaTime);
}
