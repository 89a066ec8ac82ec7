/*
 * Stores the dependencies that the rest of this partial factory relies on: video settings, a
 * resource manager, a system resource loader, and a filter factory built from those same settings.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using ValtaTo.Command.Loaders;
using ValtaTo.Core.Configuration;

namespace ValtaTo.Command.Parser;

public partial class ElementFactory
{
    private VideoSettings _videoSettings;
    private readonly ResourceManager _resourceManager;
    private readonly FilterFactory _filterFactory;
    private readonly SystemResourcesLoader _systemResourceLoader;

    public ElementFactory(VideoSettings videoSettings, ResourceManager resourceManager, SystemResourcesLoader systemResourcesLoader)
    {
        _videoSettings = videoSettings;
        _resourceManager = resourceManager;
        // The filter factory gets the settings passed to the constructor, so reassigning
        // _videoSettings later does not change what it sees.
        _filterFactory = new FilterFactory(videoSettings);
        _systemResourceLoader = systemResourcesLoader;
    }
}
