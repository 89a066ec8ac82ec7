/*
 * Tests parser rules directly, without running the program. ConfigurationParser.Parse must reject
 * missing audio fields, unknown element types and unknown resource types with messages that name
 * the problem. FilterFactory must reject bad bleep ranges. ElementFactory must build image and
 * audio elements that keep only the filters of their kind. Subtitle animation names must map to a
 * style, and only some styles yield an entry animation. The shared Settings fragment and Factory
 * supply the minimal context these checks need.
 */
using Newtonsoft.Json.Linq;
using ValtaTo.Command.Loaders;
using ValtaTo.Command.Parser;
using ValtaTo.Core.Configuration;
using ValtaTo.Core.Elements.Audio;
using ValtaTo.Core.Elements.Image;
using ValtaTo.Core.Elements.Image.SubtitleAnimations;
using ValtaTo.Core.Filters.Audio;
using ValtaTo.Core.Filters.Image;
using Xunit;

namespace ValtaTo.Command.Tests;

/// <summary>
/// Rules of the config parser: which errors a config gets and how its fields map.
/// </summary>
public class ParserRuleTests
{
    /// <summary>
    /// A fragment without outer braces, spliced into the JSON of each InlineData case.
    /// </summary>
    private const string Settings = """
        "settings": { "video": { "fps": 25, "width": 320, "height": 180 }, "audio": { "sampleRate": 48000, "bitrate": 128000 } },
        "layers": [ { "id": "l" } ]
        """;

    /// <summary>
    /// One factory is shared by every test in the class; it gets 25 fps, 320x180 video settings and
    /// an empty ResourceManager.
    /// </summary>
    private static readonly ElementFactory Factory = new(
        new VideoSettings(25, 320, 180, default), new ResourceManager(), new SystemResourcesLoader());

    [Theory]
    [InlineData("""{ "settings": { "video": { "fps": 25, "width": 320, "height": 180 }, "audio": { "sampleRate": 48000 } } }""",
        "Required fields: sampleRate, bitrate")]
    [InlineData("{ " + Settings + """, "layerElements": [ { "type": "sparkle", "layerId": "l", "from": 0, "to": 10 } ] }""",
        "Unknown element type provided: sparkle")]
    [InlineData("{ " + Settings + """, "resources": [ { "type": "gifAsset", "id": "g", "path": "a.gif" } ], "layerElements": [] }""",
        "Unknown resource type was provided: gifAsset")]
    public void ConfigErrorsNameTheProblem(string json, string message)
    {
        var error = Assert.Throws<ArgumentException>(() => new ConfigurationParser("", new SystemResourcesLoader()).Parse(json));
        Assert.Contains(message, error.Message);
    }

    [Theory]
    [InlineData("""[ { "from": 500, "to": 500 } ]""", "invalid bleep range { from: 500, to: 500 }: requires 0 <= from < to")]
    [InlineData("""[ { "from": -1, "to": 5 } ]""", "requires 0 <= from < to")]
    [InlineData("""[ { "from": 5 } ]""", "every bleep range requires \"from\" and \"to\"")]
    public void BleepRangeErrors(string ranges, string message)
    {
        var filter = JObject.Parse($$"""{ "type": "bleep", "ranges": {{ranges}} }""");
        // Only the filter JSON goes to GetFilter, so range checks happen while the filter is
        // built, before any element exists.
        var error = Assert.Throws<ArgumentException>(() => new FilterFactory(default).GetFilter(filter));
        Assert.Contains(message, error.Message);
    }

    [Fact]
    public void ElementsKeepOnlyTheirKindOfFilter()
    {
        const string filters = """
            "filters": [ { "type": "volume", "volume": 0.5 }, { "type": "sepia", "amount": 1 },
                         { "type": "bleep", "ranges": [ { "from": 0, "to": 100 } ] } ]
            """;
        // Both elements get the same three filters; the image keeps only sepia, and the audio
        // track keeps volume and bleep in their given order.
        var image = (PositionedImageElement)Factory.GetElement(JObject.Parse("""{ "type": "image", "layerId": "l", "from": 0, "to": 10, """ + filters + " }"));
        var audio = (AudioTrackElement)Factory.GetElement(JObject.Parse("""{ "type": "audioTrack", "layerId": "l", "from": 0, "to": 10, """ + filters + " }"));

        Assert.IsType<SepiaFilter>(Assert.Single(image.Filters!));
        Assert.Collection(audio.Filters, f => Assert.IsType<VolumeFilter>(f), f => Assert.IsType<BleepFilter>(f));
    }

    [Theory]
    [InlineData("bounce", SubtitleAnimationStyle.Bounce, true)]
    [InlineData("bounceSlide", SubtitleAnimationStyle.BounceSlide, true)]
    [InlineData("highlightFade", SubtitleAnimationStyle.HighlightFade, false)]
    [InlineData("wobble", SubtitleAnimationStyle.None, false)]
    public void SubtitleAnimationNamesGetTheirEntryAnimation(string name, SubtitleAnimationStyle style, bool hasEntryAnimation)
    {
        var element = (SubtitlesElement)Factory.GetElement(JObject.Parse($$"""
            { "type": "subtitles", "layerId": "l", "fontResourceId": "f", "from": 0, "to": 10, "color": "#FFFFFF",
              "subtitleAnimation": "{{name}}" }
            """));

        Assert.Equal(style, element.SubtitleAnimation!.Style);
        // Bounce and bounceSlide get an entry animation, highlightFade gets none, and an unknown
        // name such as "wobble" maps to None without an error.
        Assert.Equal(hasEntryAnimation, SubtitleAnimationFactory.CreateEntryAnimation(element.SubtitleAnimation) != null);
    }
}
