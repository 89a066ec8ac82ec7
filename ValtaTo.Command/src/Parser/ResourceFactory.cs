/*
 * Turns dynamically typed JSON resource entries into loaded resources by dispatching on their type
 * field to the injected ResourceLoader. Font entries take a separate path: GetResource rejects
 * them, so callers test IsFontResource first and build a FontDescription through
 * GetFontDescription instead.
 */
using Microsoft.CSharp.RuntimeBinder;
using ValtaTo.Command.Loaders;
using ValtaTo.Core.Configuration;
using ValtaTo.Core.Resources;

namespace ValtaTo.Command.Parser;

public class ResourceFactory
{
    private ResourceLoader _resourceLoader;

    public ResourceFactory(ResourceLoader resourceLoader)
    {
        _resourceLoader = resourceLoader;
    }

    public Resource GetResource(dynamic jsonResource)
    {
        // The type, id and path fields are read before the switch for every entry, including ones
        // that are then rejected.
        string type = jsonResource.type;
        string id = jsonResource.id;
        string path = jsonResource.path;

        switch (type)
        {
            case "videoAsset":
                return _resourceLoader.LoadVideoResource(id, path);
            case "audioAsset":
                return _resourceLoader.LoadAudioResource(id, path);
            case "imageAsset":
                return _resourceLoader.LoadImageResource(id, path);
            case "fontAsset":
                throw new ArgumentException("Font resources should be loaded using a GetFontDescription method");
            case "subtitlesAsset":
                return _resourceLoader.LoadSubtitlesResource(id, path);
            default:
                throw new ArgumentException(string.Format("Unknown resource type was provided: {0}", jsonResource.type));
        }
    }

    public FontDescription GetFontDescription(dynamic jsonResource)
    {
        // Any failure while binding the required fields or the optional path is replaced by one
        // ArgumentException that lists the required fields, and the original exception is dropped.
        try
        {
            var font = new FontDescription
            {
                ResourceId = jsonResource.id, 
                Font = jsonResource.font,
                Style = jsonResource.fontStyle,
                Size = jsonResource.fontSize
            };
        
            // The path field is optional; when it is absent, Path keeps the FontDescription
            // default.
            if(jsonResource.ContainsKey("path"))
            {
                font.Path = jsonResource.path;
            }

            return font;
        } catch
        {
            throw new ArgumentException("Incorrect fontAsset settings provided. Required fields: id, font, fontStyle, fontSize");
        }
    }

    public bool IsFontResource(dynamic jsonResource)
    {
        return jsonResource.type == "fontAsset";
    }
}
