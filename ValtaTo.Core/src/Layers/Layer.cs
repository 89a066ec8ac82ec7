/*
 * Holds a layer's id and its Order number, both fixed after construction.
 */
namespace ValtaTo.Core.Layers;

public class Layer
{
    public string Id { get; private set; }

    public int Order { get; private set; }

    public Layer(string id, int order)
    {
        Id = id;
        Order = order;
    }
}
