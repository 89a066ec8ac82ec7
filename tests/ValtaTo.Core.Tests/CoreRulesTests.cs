/*
 * Every test gets its EditConfiguration, with layers "a" and "b", from MakeContext. MakeContext
 * links each element into a ResourceManager and wraps both in a Context. ConstantAudio yields
 * frames of one repeated value and counts its Dispose calls, so mixed samples can be checked by
 * arithmetic and freeing by a counter. The crop and VTT tests use no shared helpers.
 */
using SkiaSharp;
using ValtaTo.Core.Configuration;
using ValtaTo.Core.Elements;
using ValtaTo.Core.Elements.Audio;
using ValtaTo.Core.Elements.Image;
using ValtaTo.Core.Layers;
using ValtaTo.Core.Platforms.Shared;
using ValtaTo.Core.Processors;
using ValtaTo.Core.Resources;
using ValtaTo.Core.Tools;
using ValtaTo.Core.Tools.Image;
using Xunit;

namespace ValtaTo.Core.Tests;

/// <summary>
/// Audio mixing, resource linking and freeing, crop and zoom areas and the VTT reader.
/// </summary>
public class CoreRulesTests
{
    /// <summary>
    /// Shared by MakeContext and the ConstantAudio reader, so every frame the reader makes has
    /// Audio.SamplesPerFrame samples.
    /// </summary>
    private static readonly AudioSettings Audio = new(48000, 1024, 128000);

    /// <summary>
    /// Audio resource whose frames hold one constant value; counts its disposals.
    /// </summary>
    private sealed class ConstantAudio : AudioResource
    {
        private readonly float _value;
        /// <summary>
        /// Incremented on each Dispose, so a test can tell whether the manager freed the resource
        /// exactly once.
        /// </summary>
        public int Disposed;

        public ConstantAudio(string id, float value) : base(id) => _value = value;

        public override IAudioReader CreateReader() => new Reader(_value);

        /// <summary>
        /// Only counts calls; the resource holds nothing to release.
        /// </summary>
        public override void Dispose() => Disposed++;

        private sealed class Reader : IAudioReader
        {
            private readonly float _value;

            public Reader(float value) => _value = value;

            /// <summary>
            /// Returns two channels of identical constant samples whatever the timestamp.
            /// </summary>
            public AudioFrame Read(TimeSpan timestamp) =>
                new(new[] { Enumerable.Repeat(_value, Audio.SamplesPerFrame).ToArray(), Enumerable.Repeat(_value, Audio.SamplesPerFrame).ToArray() });

            public void Dispose()
            {
            }
        }
    }

    /// <summary>
    /// Links each element before the Context is built, so the manager records one user for every
    /// resource an element names.
    /// </summary>
    private static Context MakeContext(IList<Element> elements, params Resource[] resources)
    {
        var config = new EditConfiguration(new VideoSettings(30, 64, 64, SKColors.Black), Audio)
        {
            Layers = new List<Layer> { new("a", 0), new("b", 1) },
            Elements = elements,
        };
        var manager = new ResourceManager(resources);
        foreach (var element in elements)
        {
            manager.Link(element);
        }

        return new Context(config, manager);
    }

    [Theory]
    // Both loud: 2(a+b) - ab - 2 on the shifted values, 1.5 and 1.5 give 0.75.
    [InlineData(0.5f, 0.5f, 0.75f)]
    // One quiet: the shifted values multiply, 0.5 * 1.5 = 0.75 gives -0.25.
    [InlineData(-0.5f, 0.5f, -0.25f)]
    public void AudioProcessorMixesTracksOfAllLayers(float first, float second, float expected)
    {
        var elements = new List<Element>
        {
            new AudioTrackElement("a", "r1", 0, 1000),
            new AudioTrackElement("b", "r2", 0, 1000),
        };
        using var context = MakeContext(elements, new ConstantAudio("r1", first), new ConstantAudio("r2", second));

        // 1024 samples at 48 kHz last about 21.3 ms, so a 21 ms slice from zero covers one frame.
        var frame = new AudioProcessor(context).ProcessFrame(TimeSpan.Zero, TimeSpan.FromMilliseconds(21));

        Assert.Equal(2, frame.NumChannels);
        Assert.Equal(Audio.SamplesPerFrame, frame.NumSamples);
        // Both inputs are constant, so the last sample of channel 1 shows the mix that every
        // sample gets.
        Assert.Equal(expected, frame.GetChannelData(1)[Audio.SamplesPerFrame - 1], 5);
    }

    [Fact]
    public void AudioProcessorFreesEndedTrackAndItsResource()
    {
        var shortTrack = new AudioTrackElement("a", "short", 0, 30);
        var longTrack = new AudioTrackElement("b", "long", 0, 1000);
        var shortAudio = new ConstantAudio("short", 0.5f);
        using var context = MakeContext(new List<Element> { shortTrack, longTrack }, shortAudio, new ConstantAudio("long", 0f));
        var processor = new AudioProcessor(context);

        processor.ProcessFrame(TimeSpan.Zero, TimeSpan.FromMilliseconds(21));
        // After the first slice, ending at 21 ms, the short track's end at 30 ms has not been
        // reached and its resource stays.
        Assert.True(context.ResourceManager.Contains("short"));

        // The slice ending at 42 ms passes the track's end at 30 ms.
        processor.ProcessFrame(TimeSpan.FromMilliseconds(21), TimeSpan.FromMilliseconds(21));
        Assert.False(context.ResourceManager.Contains("short"));
        // The resource was disposed exactly once when it was removed.
        Assert.Equal(1, shortAudio.Disposed);
        Assert.True(context.ResourceManager.Contains("long"));
    }

    [Fact]
    public void SharedResourceIsFreedOnlyWhenItsLastUserIsUnlinked()
    {
        var shared = new ConstantAudio("img", 0);
        var font = new ConstantAudio("font", 0);
        var first = new AudioTrackElement("a", "img", 0, 10);
        var second = new AudioTrackElement("a", "img", 0, 10);
        // The subtitles element names both "img" and "font", so one element can hold two
        // resources. The null and the default Transform fill parameters that linking does not
        // read.
        var subtitles = new SubtitlesElement("a", "img", "font", 0, 10, null!, new Transform());
        var manager = new ResourceManager(new List<Resource> { shared, font });
        manager.Link(first);
        manager.Link(second);
        // After these three links, "img" has three users and "font" has one.
        manager.Link(subtitles);

        manager.Unlink(first);
        manager.Unlink(subtitles);
        Assert.True(manager.Contains("img"));
        Assert.Equal(0, shared.Disposed);
        // The subtitles were the font's only user.
        Assert.False(manager.Contains("font"));
        Assert.Equal(1, font.Disposed);

        manager.Unlink(second);
        Assert.False(manager.Contains("img"));
        Assert.Equal(1, shared.Disposed);

        // A resource nobody linked stays when an element naming it is unlinked.
        var unlinked = new ConstantAudio("free", 0);
        manager.Add("free", unlinked);
        manager.Unlink(new AudioTrackElement("a", "free", 0, 10));
        Assert.True(manager.Contains("free"));
    }

    [Fact]
    public void CropThenZoomNestsTheAreas()
    {
        ICroppable element = new PositionedImageElement("a", "img", 0, 10, new Transform());
        var frame = SKRect.Create(0, 0, 200, 100);

        // The crop values are percentages of the frame: 10 % of 200 is 20 and 20 % of 100 is 20,
        // and the 50 % sizes give 100 by 50.
        element.CropTool = new CropTool(10, 20, 50, 50);
        Assert.Equal(SKRect.Create(20, 20, 100, 50), element.CropArea(frame));

        // Zoom percentages apply to the cropped rectangle and offset from its corner.
        element.ZoomTool = new ZoomTool(50, 10, 50, 50);
        // Traced: x = 20 + 50 % of 100 = 70, y = 20 + 10 % of 50 = 25, and the size is 50 % of 100
        // by 50 % of 50.
        Assert.Equal(SKRect.Create(70, 25, 50, 25), element.CropArea(frame));

        element.CropTool = null;
        // 33.3 % of 200 is 66.6, rounded to whole pixels.
        element.ZoomTool = new ZoomTool(33.3f, 0, 100, 100);
        // With no crop the zoom applies to the full 200 by 100 frame.
        Assert.Equal(SKRect.Create(67, 0, 200, 100), element.CropArea(frame));
    }

    [Fact]
    public void VttReaderGivesCleanTextAndWordTimings()
    {
        var path = Path.Combine(Path.GetTempPath(), $"core-test-{Guid.NewGuid():N}.vtt");
        // The sample holds text after the WEBVTT header, a two-line NOTE block, a cue identifier,
        // cue settings after the timing, voice and class tags, and inline timestamps. The reader
        // has to step past or strip all of them.
        File.WriteAllText(path, """
            WEBVTT Kind: captions

            NOTE written by a test
            over two lines

            1
            00:00:01.000 --> 00:00:03.000 align:left line:10%
            <v Anna>Hello <c>big</c> world</v>

            00:00:04.000 --> 00:00:06.000
            one<00:00:05.000><c> two</c><00:00:05.500><c> three four</c>
            """);
        try
        {
            var vtt = new VttSubtitlesResource("s", path);

            var first = vtt.GetSubtitle(TimeSpan.FromSeconds(2))!.Value;
            Assert.Equal("Hello big world", first.Text);
            // Without inline stamps the cue is split evenly across its words.
            Assert.Equal(new[] { "Hello", "big", "world" }, first.Words!.Select(w => w.Text));
            // A 2-second cue over three words gives each word 2/3 s, so the second word starts at
            // 1 s plus 2/3 s.
            Assert.Equal(TimeSpan.FromSeconds(1) + TimeSpan.FromSeconds(2) / 3, first.Words![1].Start);

            // 3.5 s falls in the gap between the first cue's end at 3 s and the second cue's start
            // at 4 s.
            Assert.Null(vtt.GetSubtitle(TimeSpan.FromSeconds(3.5)));

            var second = vtt.GetSubtitle(TimeSpan.FromSeconds(4))!.Value;
            Assert.Equal("one two three four", second.Text);
            var words = second.Words!;
            Assert.Equal(new[] { "one", "two", "three", "four" }, words.Select(w => w.Text));
            // The first word runs from the cue start to the first inline stamp.
            Assert.Equal((TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(5)), (words[0].Start, words[0].End));
            // "two" runs between the two inline stamps.
            Assert.Equal((TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5.5)), (words[1].Start, words[1].End));
            // The last stamp's words share the time to the cue end.
            Assert.Equal((TimeSpan.FromSeconds(5.75), TimeSpan.FromSeconds(6)), (words[3].Start, words[3].End));
        }
        finally
        {
            // Runs even when an assertion throws, so the temporary file is always removed.
            File.Delete(path);
        }
    }
}
