using ValtaTo.Core.Platforms.OpenGL;

namespace ValtaTo.Command.Loaders;

/// <summary>
/// Holds the OpenGL transition provider and the shaders shared by every transition and green
/// screen of the edit.
/// </summary>
public class SystemResourcesLoader
{
    private Lazy<OpenGLTransitionProvider>? _transitionProvider;

    public ShaderLibrary ShaderLibrary { get; } = new ShaderLibrary();

    /// <summary>
    /// The first call fixes the size; the provider and its canvas are made on the first Value,
    /// which makes the OpenGL context current on that thread, so shaders are requested after it.
    /// </summary>
    public Lazy<OpenGLTransitionProvider> RequestTransitionProvider(int width, int height, int fps)
    {
        return _transitionProvider ??= new Lazy<OpenGLTransitionProvider>(
            () => new OpenGLTransitionProvider(width, height, new Canvas(width, height, fps)));
    }
}

/// <summary>
/// Transition shaders built from the GLSL snippets in the Shaders folder beside the program, one
/// "name.glsl" file per name, each compiled once.
/// </summary>
public class ShaderLibrary
{
    private readonly Dictionary<string, OpenGLShader> _shaders = new();

    public OpenGLShader Request(string name)
    {
        if (!_shaders.TryGetValue(name, out var shader))
        {
            var snippet = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Shaders", name + ".glsl"));
            shader = TransitionShaderFactory.Create(snippet);
            _shaders[name] = shader;
        }

        return shader;
    }
}
