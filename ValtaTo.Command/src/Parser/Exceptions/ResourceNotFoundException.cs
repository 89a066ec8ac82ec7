/*
 * An exception type that carries only a caller-supplied message.
 */
namespace ValtaTo.Command.Parser.Exceptions;

public class ResourceNotFoundException : Exception
{
    public ResourceNotFoundException(string message) : base(message)
    {
    }
}
