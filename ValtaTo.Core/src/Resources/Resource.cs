using System;

namespace ValtaTo.Core.Resources;

/// <summary>
/// Base class of handling a resource
/// </summary>
public abstract class Resource: IDisposable
{
    public string Id { get; private set; }

    /// <summary>
    /// Id names the resource for lookup and linking.
    /// </summary>
    public Resource(string id)
    {
        Id = id;
    }


    /// <summary>
    /// Disposes a resource. Frees unmanaged objects of this instance
    /// </summary>
    public virtual void Dispose()
    {
        
    }
}
