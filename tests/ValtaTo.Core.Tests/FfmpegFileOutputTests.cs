using System.Diagnostics;
using SkiaSharp;
using ValtaTo.Core.Configuration;
using ValtaTo.Core.Elements;
using ValtaTo.Core.Elements.Audio;
using ValtaTo.Core.Elements.Video;
using ValtaTo.Core.Layers;
using ValtaTo.Core.Platforms.Ffmpeg;
using ValtaTo.Core.Resources;
using Xunit;

namespace ValtaTo.Core.Tests;

/// <summary>
/// FfmpegFileOutput fed by VideoEditor's frame events, with a videoTrack and an audioTrack of a
/// phone-style source written at run time: 64x48 stored, tagged to be turned 90 degrees
/// clockwise, red for its first second and blue after, a white mark at its stored top-left, and
/// a 440 Hz tone.
/// </summary>
public sealed class FfmpegFileOutputTests : IDisposable
{
    private static readonly AudioSettings Audio = new(48000, 1024, 128000);

    private readonly string _folder = Directory.CreateTempSubdirectory("core-output-test-").FullName;
    private readonly string _ffmpeg;

    public FfmpegFileOutputTests()
    {
        var ffmpegPath = FfmpegAudioReaderTests.FfmpegFolder();
        _ffmpeg = Path.Combine(ffmpegPath, "ffmpeg");
        VideoEditor.Init(ffmpegPath);
    }

    public void Dispose() => Directory.Delete(_folder, true);

    private void RunFfmpeg(string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(_ffmpeg, "-v error -y " + arguments) { RedirectStandardError = true })!;
        var errors = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, errors);
    }

    private static SKColor PixelAt(SKImage image, int x, int y)
    {
        using var bitmap = SKBitmap.FromImage(image);
        return bitmap.GetPixel(x, y);
    }

    [Fact]
    public void WritesTheEditedVideoTrackUprightWithItsSoundIntoAnMp4()
    {
        var plain = Path.Combine(_folder, "plain.mp4");
        var source = Path.Combine(_folder, "source.mp4");
        RunFfmpeg("-f lavfi -i \"color=c=red:s=64x48:r=30:d=2,drawbox=enable='gte(t,1)':c=blue:t=fill,drawbox=x=0:y=0:w=12:h=12:c=white:t=fill\" " +
                  $"-f lavfi -i sine=frequency=440:duration=2 -c:v libx264 -pix_fmt yuv420p -c:a aac \"{plain}\"");
        // -90 counter-clockwise is the "rotate=90" tag of a phone held upright.
        RunFfmpeg($"-display_rotation:v:0 -90 -i \"{plain}\" -c copy \"{source}\"");

        var elements = new List<Element>
        {
            new VideoTrackElement("a", "video", 0, 2000) { Transform = new Transform { Width = 48, Height = 64 } },
            new AudioTrackElement("a", "sound", 0, 2000),
        };
        var config = new EditConfiguration(new VideoSettings(30, 48, 64, SKColors.Black), Audio)
        {
            Layers = new List<Layer> { new("a", 0) },
            Elements = elements,
        };
        var manager = new ResourceManager(new List<Resource>
        {
            new FfmpegVideoResource("video", source, new VideoMetadata(64, 48)),
            new FfmpegAudioResource("sound", source, Audio),
        });
        foreach (var element in elements)
        {
            manager.Link(element);
        }

        var output = Path.Combine(_folder, "output.mp4");
        using (var context = new Context(config, manager))
        using (var fileOutput = new FfmpegFileOutput(output, config.Video, Audio))
        using (var editor = new VideoEditor(context))
        {
            editor.OnVideoFrame += fileOutput.OnVideoFrame;
            editor.OnAudioFrame += fileOutput.OnAudioFrame;
            editor.Start();
        }

        // Read back through the project's own decoders: the frames are portrait, the mark is at
        // the top right, and the colour changes at the source's one-second mark.
        using var video = new FfmpegVideoResource("check", output, new VideoMetadata(48, 64));
        using (var early = video.GetFrame(TimeSpan.FromSeconds(0.9))!)
        {
            Assert.Equal(48, early.Width);
            Assert.True(PixelAt(early, 42, 5).Blue > 200 && PixelAt(early, 5, 5).Blue < 60, "mark is not at the top right");
            var red = PixelAt(early, 24, 40);
            Assert.True(red.Red > 200 && red.Blue < 60, $"frame at 0.9 s is {red}");
        }

        using (var late = video.GetFrame(TimeSpan.FromSeconds(1.1))!)
        {
            var blue = PixelAt(late, 24, 40);
            Assert.True(blue.Blue > 200 && blue.Red < 60, $"frame at 1.1 s is {blue}");
        }

        Assert.Equal(AudioProbeResult.Streamable, FfmpegAudioReader.Probe(output, Audio, out var reader));
        using (reader)
        {
            var samples = reader.Read(TimeSpan.FromSeconds(1)).GetChannelData(0);
            var rms = Math.Sqrt(samples.ToArray().Average(s => s * s));
            Assert.InRange(rms, 0.05, 0.2);
        }
    }

    [Fact]
    public void AFrameThatCannotBeWrittenFailsTheCall()
    {
        // An image decoded lazily from PNG data has no raster pixels to hand to the encoder.
        using var bitmap = new SKBitmap(48, 64);
        using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        using var image = SKImage.FromEncodedData(png);
        using var fileOutput = new FfmpegFileOutput(Path.Combine(_folder, "lazy.mp4"), new VideoSettings(30, 48, 64, SKColors.Black), Audio);

        Assert.ThrowsAny<Exception>(() => fileOutput.OnVideoFrame(image, TimeSpan.Zero));
    }
}
