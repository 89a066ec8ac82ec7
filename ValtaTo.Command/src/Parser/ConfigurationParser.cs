/*
 * Builds an editing Context from a JSON description by reading video and audio settings, layers,
 * resources and layer elements from the dynamically parsed document. Settings are read first
 * because the ResourceLoader needs them to load resources. Resources are gathered into a
 * ResourceManager before any element is built, since ElementFactory resolves elements against that
 * manager. Each built element is then linked back to the manager, and both are returned together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using ValtaTo.Command.Parser.Exceptions;
using ValtaTo.Command.Loaders;
using ValtaTo.Core.Configuration;
using ValtaTo.Core.Elements;
using ValtaTo.Core.Layers;
using ValtaTo.Core.Logger;
using ValtaTo.Core.Resources;
using SkiaSharp;
using ResourceManager = ValtaTo.Core.Configuration.ResourceManager;

namespace ValtaTo.Command.Parser;

public class ConfigurationParser
{
    /// <summary>
    /// Handed unchanged to every ResourceLoader created in Parse.
    /// </summary>
    private readonly string                 _ffmpegPath;
    private readonly SystemResourcesLoader  _systemResourceLoader;

    public ConfigurationParser(string ffmpegPath, SystemResourcesLoader systemResourcesLoader)
    {
        _ffmpegPath           = ffmpegPath;
        _systemResourceLoader = systemResourcesLoader;
    }
    
    [RequiresUnreferencedCode("Json Parser")]
    public Context Parse(String json)
    {
        // Without a target type Json.NET returns its token objects, so later member access and
        // ContainsKey calls resolve at runtime.
        dynamic parsed = JsonConvert.DeserializeObject(json);
        
        VideoSettings     videoSettings     = ExtractVideoSettings(parsed.settings);
        AudioSettings     audioSettings     = ExtractAudioSettings(parsed.settings);
       
        ResourceLoader    resourceLoader    = new ResourceLoader(_ffmpegPath, videoSettings, audioSettings);
        
        IList<Layer>      layers            = ExtractLayers(parsed);
        IList<Resource>   sceneResources    = ExtractResources(resourceLoader, parsed);
        ResourceManager   resourceManager   = new ResourceManager(sceneResources);
        
        ElementFactory    elementFactory    = new ElementFactory(videoSettings, resourceManager, _systemResourceLoader);
        IList<Element>   layerElements      = ExtractLayerElements(elementFactory, parsed);
        // Linking runs only after all elements exist, so the manager sees the final element list.
        foreach (var element in layerElements)
            resourceManager.Link(element);
        
        return new Context(
            new EditConfiguration(videoSettings, audioSettings) { Layers = layers, Elements = layerElements },
            resourceManager);
    }
    
    static VideoSettings ExtractVideoSettings(dynamic settings)
    {
        try
        {
            // A missing bgColor falls back to opaque black, and a missing bitrate falls back to
            // 8,000,000.
            var bgColor = (string)settings.video.bgColor ?? "#000000";
            return new VideoSettings
                    {
                        Fps        = settings.video.fps,
                        Width      = settings.video.width,
                        Height     = settings.video.height,
                        Background = SKColor.Parse(bgColor),
                        Bitrate    = (int?)settings.video.bitrate ?? 8000000
                    };
        }
        catch
        {
            throw new ArgumentException("Video settings object format incorrect. Required fields: fps, width, height");
        }
    }
    
    
    static AudioSettings ExtractAudioSettings(dynamic settings)
    {
        try
        {
            // Only sampleRate and bitrate come from JSON; SamplesPerFrame is fixed at 1024 and
            // Channels at 2.
            return new AudioSettings
                    {
                        SampleRate      = settings.audio.sampleRate,
                        SamplesPerFrame = 1024,
                        Bitrate         = settings.audio.bitrate,
                        Channels        = 2
                    };
        }
        catch
        {
            throw new ArgumentException("Video settings object format incorrect. Required fields: sampleRate, bitrate");
        }
    }

    static IList<Layer>  ExtractLayers(dynamic  configuration)
    {
        try
        {
            var result     = new List<Layer>();
            // Layers are numbered by their position in the array, so the first layer gets 0, the
            // second 1, and so on.
            var counter     = 0;
            foreach (var l in configuration.layers)
            {
                _ = l.id;
                result.Add(new Layer(l.id.Value, counter));
                counter++;
            }

            return result;
        }
        catch
        {
            throw new ArgumentException("At least 1 layer is expected with id");
        }
         
    }
    
    static IList<Resource> ExtractResources(ResourceLoader resourceLoader, dynamic configuration)
    {
        ResourceFactory resourceFactory = new ResourceFactory(resourceLoader);

        var answer = new List<Resource>();
        // An absent resources key is allowed and yields an empty list.
        var noResources = !configuration.ContainsKey("resources");
        if (noResources)
            return answer;

        // Fonts are collected separately and loaded in one FontLoader call after the loop, so they
        // are appended after all other resources.
        var fontResources = new List<FontDescription>();
        var resources = configuration.resources;
        foreach (var resourceData in resources)
        {
            var isFontResource = resourceFactory.IsFontResource(resourceData);
            if (isFontResource)
                fontResources.Add(resourceFactory.GetFontDescription(resourceData));
            else
                answer.Add(resourceFactory.GetResource(resourceData));
        }

        if (fontResources.Count > 0)
            foreach (var font in FontLoader.LoadFonts(fontResources))
                answer.Add(font);

        return answer;
    }

    static IList<Element> ExtractLayerElements(ElementFactory elementFactory, dynamic configuration)
    {
        var answer = new List<Element>();
        // Unlike resources, an absent layerElements key is an error, though an empty array returns
        // an empty list.
        var noLayerElements =  !configuration.ContainsKey("layerElements");
        if (noLayerElements)
            throw new ArgumentException("At least 1 element should exists in configuration");
        
        dynamic layerElements = configuration.layerElements;
        foreach (var element in layerElements)
        {
            // An element whose resource can't be found is logged and skipped, so the result may be
            // shorter than the input; any other exception propagates.
            try
            {
                answer.Add(elementFactory.GetElement(element));
            }            catch (ResourceNotFoundException x)
            {
                Log.Error(x.Message);
            }
        }

        return answer;
    }
}
