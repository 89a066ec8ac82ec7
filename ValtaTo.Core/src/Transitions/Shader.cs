/*
 * Base for shader programs; the constructor keeps neither source string, leaving them to
 * subclasses.
 */
namespace ValtaTo.Core.Transitions;

public abstract class Shader : IDisposable
{
    public abstract void Bind();
    public abstract void Unbind();
    public abstract void Dispose();

    public Shader(string vertexShaderSource, string fragmentShaderSource)
    {
    }
}
