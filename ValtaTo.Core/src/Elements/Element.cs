namespace ValtaTo.Core.Elements;

/// <summary>
/// Represents a rendered element. Like text or images.
/// </summary>
public abstract class Element : IDisposable
{
    /// <summary>
    /// Layer id of element.
    /// </summary>
    public string LayerId { get; private set; }

    /// <summary>
    /// Time, in milliseconds, from when element should be displayed. 
    /// </summary>
    public long From { get; private set; }

    /// <summary>
    /// Time, in milliseconds, to when element should be displayed. 
    /// </summary>
    public long To { get; private set; }

    public Element(string layerId, long from, long to)
    {
        LayerId = layerId;
        From = from;
        To = to;
    }

    public bool HasEnded(TimeSpan currentTime)
    {
        // To is exclusive: at exactly To milliseconds the element counts as ended.
        return currentTime.TotalMilliseconds >= To;
    }

    public virtual void Dispose()
    {
    }
}
