/*
 * Renders a tiny edit per element kind through the built ValtaTo program and checks the decoded
 * result at chosen frames or audio windows. RenderWithLog writes edit.json into a per-test
 * temporary folder and runs the program through RenderTests.RunProgram. Frames decodes the output
 * to raw RGB frames, and Samples decodes it to mono float samples. Assertions then read pixels
 * with a tolerance, or RMS and zero-crossing frequency, at times derived from 10 fps and 48 kHz.
 * Image and Generate build the inputs (a two-colour PNG, or ffmpeg lavfi sources), and every file
 * lives in _dir until Dispose deletes it.
 */
using SkiaSharp;
using Xunit;

namespace ValtaTo.Command.Tests;

/// <summary>
/// Renders one tiny edit file per element kind through the built program (64x36, 10 fps) and
/// checks the pixels or the sound of the output at given frames.
/// </summary>
public class ElementRenderTests : IDisposable
{
    /// <summary>
    /// At rgb24 one frame is 64 * 36 * 3 = 6912 bytes, the chunk size Frames uses and the basis for
    /// the half-frame split in the subtitle test.
    /// </summary>
    private const int Width = 64, Height = 36;
    private static readonly string Ffmpeg = Path.Combine(RenderTests.FfmpegFolder, "ffmpeg");
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder; edit.json,
    /// out.mp4 and img.png are rewritten there on each render.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("element-test-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void BackgroundAppliesOpacityAndCornerRadius()
    {
        // The edit runs at 10 fps, so frame index 2 is the picture at 0.2 s.
        var frame = Frames(Render("""
            { "type": "background", "layerId": "a", "from": 0, "to": 500, "color": "#FF0000" },
            { "type": "background", "layerId": "b", "from": 0, "to": 500, "color": "#0000FF", "opacity": 0.5, "cornerRadius": 12 }
            """))[2];

        // Half of the blue over the red layer; the rounded corner leaves the red layer showing.
        AssertColor(frame, 32, 18, 128, 0, 127);
        // Pixel (1,1) lies outside a 12 px corner radius, so only the opaque red layer is drawn
        // there.
        AssertColor(frame, 1, 1, 255, 0, 0);
    }

    [Fact]
    public void ImageKeysOutGreenAndFlipsAboutItsOwnCentre()
    {
        var frame = Frames(Render("""
            { "type": "background", "layerId": "a", "from": 0, "to": 500, "color": "#0000FF" },
            { "type": "image", "layerId": "b", "resourceId": "img", "from": 0, "to": 500, "width": 50,
              "filters": [ { "type": "greenScreen", "keyColor": "#00FF00" } ] },
            { "type": "image", "layerId": "b", "resourceId": "img", "from": 0, "to": 500, "x": 50, "width": 50,
              "filters": [ { "type": "flip" } ] }
            """, Image(SKColors.Red, new SKColor(0, 255, 0))))[2];

        // Left copy: its green half shows the blue layer below.
        AssertColor(frame, 4, 18, 255, 0, 0);
        // x 28 falls in the right half of the left copy, where the PNG is green; that half is
        // keyed out, so the blue layer shows through.
        AssertColor(frame, 28, 18, 0, 0, 255);
        // Right copy, mirrored in place: green on its left, red on its right.
        AssertColor(frame, 36, 18, 0, 255, 0);
        AssertColor(frame, 60, 18, 255, 0, 0);
    }

    [Fact]
    public void TextUsesTheFontFileAndDrawsItsBackground()
    {
        // The family name is not installed, so only the monospaced file gives the wide "i"s.
        var frame = Frames(Render("""
            { "type": "text", "layerId": "a", "resourceId": "font", "from": 0, "to": 500, "text": "iiiii", "color": "#FFFFFF",
              "backgroundColor": "#0000FF", "paddingX": 2, "paddingY": 2, "x": 5, "y": 25 }
            """, """
            { "type": "fontAsset", "id": "font", "font": "Test Mono", "fontStyle": "normal", "fontSize": 12,
              "path": "/usr/share/fonts/truetype/dejavu/DejaVuSansMono.ttf" }
            """))[2];

        // Scans row 15 for x 2 to 39; for each pixel it takes the smallest channel, since only
        // white has all three high. It passes if the brightest such minimum is above 180, so any
        // near-white glyph pixel counts.
        Assert.True(Enumerable.Range(2, 38).Max(x => frame.Skip((15 * Width + x) * 3).Take(3).Min()) > 180, "no white text");
        // (34,23) lies inside the blue padded box past the glyphs, and (50,18) lies beyond the box
        // on the black frame.
        AssertColor(frame, 34, 23, 0, 0, 255);
        AssertColor(frame, 50, 18, 0, 0, 0);
    }

    [Fact]
    public void TextShadowBrightensWithAnOpacityFadeIn()
    {
        // Two full blocks fading in from opacity 0.1 to 1, with a sharp green shadow 30 px to the right.
        var frame = Frames(Render("""
            { "type": "text", "layerId": "a", "resourceId": "font", "from": 0, "to": 1000, "text": "\u2588\u2588", "color": "#FFFFFF",
              "x": 5, "y": 10, "opacity": 0.1, "shadowColor": "#00FF00", "shadowOffsetX": 30,
              "animation": { "duration": 1000, "parameters": [ { "parameter": "opacity", "function": "linear",
                "keyframes": [ { "time": 0.3, "value": 1 } ] } ] } }
            """, """
            { "type": "fontAsset", "id": "font", "font": "Test Mono", "fontStyle": "normal", "fontSize": 20,
              "path": "/usr/share/fonts/truetype/dejavu/DejaVuSansMono.ttf" }
            """))[8];

        // Frame 8 is 0.8 s, later than the keyframe at 0.3 of the 1000 ms duration, so the glyph
        // is fully white here; the shadow sits 30 px to the right at x 45.
        AssertColor(frame, 15, 16, 255, 255, 255);
        AssertColor(frame, 45, 16, 0, 255, 0);
    }

    [Fact]
    public void VideoTrackShowsTheSourceTimeOfStartFromAndSpeed()
    {
        var video = Path.Combine(_dir, "rbg.mp4");
        // Concatenates three 0.5 s clips into a 1.5 s source: red, then blue, then green.
        Generate("-f", "lavfi", "-i", $"color=red:s={Width}x{Height}:r=10:d=0.5", "-f", "lavfi", "-i", $"color=blue:s={Width}x{Height}:r=10:d=0.5",
            "-f", "lavfi", "-i", $"color=0x00FF00:s={Width}x{Height}:r=10:d=0.5", "-filter_complex", "concat=n=3", "-pix_fmt", "yuv420p", video);

        // Worked times: frame 1 is 0.1 s into the first element, source 0.5 + 0.1 = 0.6 s, blue.
        // Frame 4 is 0.1 s into the second element at speed 2, source 0.2 s, red. Frame 9 is 0.6 s
        // in, source 1.2 s, green.
        var frames = Frames(Render("""
            { "type": "videoTrack", "layerId": "a", "resourceId": "v", "from": 0, "to": 300, "startFrom": 500 },
            { "type": "videoTrack", "layerId": "a", "resourceId": "v", "from": 300, "to": 1000, "playbackSpeed": 2 }
            """, $$"""{ "type": "videoAsset", "id": "v", "path": "{{video}}" }"""));

        // Source red 0-0.5 s, blue 0.5-1 s, green 1-1.5 s.
        AssertColor(frames[1], 32, 18, 0, 0, 255);
        AssertColor(frames[4], 32, 18, 255, 0, 0);
        AssertColor(frames[9], 32, 18, 0, 255, 0);
    }

    [Fact]
    public void AudioTrackAppliesVolumeAndBleepsItsRanges()
    {
        // A 440 Hz tone at the generator's amplitude 1/8, RMS 0.088.
        var tone = Path.Combine(_dir, "tone.wav");
        Generate("-f", "lavfi", "-i", "sine=frequency=440:sample_rate=48000:duration=1", tone);

        var output = Render("""
            { "type": "audioTrack", "layerId": "a", "resourceId": "t", "from": 0, "to": 1000, "filters": [
              { "type": "volume", "volume": 0.5 },
              { "type": "bleep", "mode": "mute", "ranges": [ { "from": 200, "to": 400 } ] },
              { "type": "bleep", "frequency": 3000, "gain": 0.1, "ranges": [ { "from": 600, "to": 800 } ] } ] }
            """, $$"""{ "type": "audioAsset", "id": "t", "path": "{{tone}}" }""");
        var samples = Samples(output);
        float[] Window(double from) => ElementRenderTests.Window(samples, from);
        // Counts sign changes in a 4800-sample (0.1 s) window, multiplies by 10 to get changes per
        // second, and halves that because each cycle crosses zero twice; for example 600 changes
        // give 3000 Hz.
        double Frequency(float[] s) => Enumerable.Range(1, s.Length - 1).Count(i => s[i - 1] < 0 != s[i] < 0) * 10 / 2.0;

        // Volume 0.5 halves the RMS of 0.088 to about 0.044 at 0.05 s, before any bleep range.
        Assert.InRange(Rms(Window(0.05)), 0.035, 0.055);
        // 0.25 s lies inside the muted range from 200 to 400 ms, so the window is near silent.
        Assert.InRange(Rms(Window(0.25)), 0, 0.002);
        // 0.65 s lies inside the 600 to 800 ms bleep range, so the 3000 Hz tone replaces the 440
        // Hz source.
        Assert.InRange(Frequency(Window(0.65)), 2700, 3300);
        // 0.85 s is past both ranges, so the 440 Hz source is back.
        Assert.InRange(Frequency(Window(0.85)), 400, 480);
    }

    [Fact]
    public void AudioTrackAtFractionalSpeedSoundsToTheEndOfItsElement()
    {
        // A 3 s source fills 2 s at 1.5x and 4 s at 0.75x.
        var tone = Path.Combine(_dir, "tone.wav");
        // The source is written as stereo; Samples later downmixes the output to mono.
        Generate("-f", "lavfi", "-i", "sine=frequency=880:sample_rate=48000:duration=3", "-ac", "2", tone);

        var samples = Samples(Render("""
            { "type": "audioTrack", "layerId": "a", "resourceId": "t", "from": 0, "to": 2000, "playbackSpeed": 1.5 },
            { "type": "audioTrack", "layerId": "a", "resourceId": "t", "from": 2000, "to": 6000, "playbackSpeed": 0.75 }
            """, $$"""{ "type": "audioAsset", "id": "t", "path": "{{tone}}" }"""));

        // The tone at the generator's RMS 0.088 in the last tenth of a second of each element.
        Assert.InRange(Rms(Window(samples, 1.85)), 0.07, 0.1);
        Assert.InRange(Rms(Window(samples, 5.85)), 0.07, 0.1);
    }

    [Fact]
    public void SubtitlesFromSrtAndVttShowOnlyDuringTheirCues()
    {
        // The SRT cue spans 100 to 400 ms and the WebVTT cue spans 500 to 800 ms; each element has
        // height 50, so one draws in the top half and the other in the bottom half.
        File.WriteAllText(Path.Combine(_dir, "top.srt"), "1\n00:00:00,100 --> 00:00:00,400\nHH\n");
        File.WriteAllText(Path.Combine(_dir, "bottom.vtt"), "WEBVTT\n\n00:00:00.500 --> 00:00:00.800\nHH\n");

        var frames = Frames(Render("""
            { "type": "subtitles", "layerId": "a", "resourceId": "srt", "fontResourceId": "font", "from": 0, "to": 1000,
              "color": "#FFFFFF", "height": 50 },
            { "type": "subtitles", "layerId": "a", "resourceId": "vtt", "fontResourceId": "font", "from": 0, "to": 1000,
              "color": "#FFFFFF", "y": 50, "height": 50 }
            """, $$"""
            { "type": "subtitlesAsset", "id": "srt", "path": "{{_dir}}/top.srt" },
            { "type": "subtitlesAsset", "id": "vtt", "path": "{{_dir}}/bottom.vtt" },
            { "type": "fontAsset", "id": "font", "font": "DejaVu Sans", "fontStyle": "bold", "fontSize": 14 }
            """));

        // Whether the top and bottom halves hold text at 0, 0.2, 0.6 and 0.9 s.
        const int half = Width * Height * 3 / 2;
        // A channel above 150 anywhere in a half counts as white text there; frames 0, 2, 6 and 9
        // are 0, 0.2, 0.6 and 0.9 s.
        var shown = new[] { 0, 2, 6, 9 }.Select(i => (frames[i][..half].Max() > 150, frames[i][half..].Max() > 150));
        Assert.Equal(new[] { (false, false), (true, false), (false, true), (false, false) }, shown);
    }

    [Fact]
    public void PreviousFrameTransitionKeepsTheFrameItStartedOn()
    {
        // Layer a is red until 500 ms and then blue; at frame 7 (0.7 s) it is blue underneath, yet
        // the previousFrame side must still show the red from the transition's start.
        var frame = Frames(Render("""
            { "type": "background", "layerId": "a", "from": 0, "to": 500, "color": "#FF0000" },
            { "type": "background", "layerId": "a", "from": 500, "to": 1000, "color": "#0000FF" },
            { "type": "transition", "layerId": "b", "from": 0, "to": 1000, "name": "wipeRight",
              "fromDetails": { "type": "previousFrame" }, "toDetails": { "type": "background", "color": "#00FF00" } }
            """))[7];

        // At 0.8 of the wipe the right edge still shows the red of the first frame, not the blue below now.
        AssertColor(frame, 20, 18, 0, 255, 0);
        AssertColor(frame, 60, 18, 255, 0, 0);
    }

    /// <summary>
    /// Each row gives a filter, the x to sample and the expected RGB; x 33 in the blur case lies
    /// just right of the 32 px image edge, where only blurred spill over black shows.
    /// </summary>
    [Theory]
    [InlineData("""{ "type": "sepia", "amount": 0.25 }""", 16, 174, 135, 98)]
    [InlineData("""{ "type": "brightness", "amount": 0.5 }""", 16, 100, 50, 25)]
    [InlineData("""{ "type": "contrast", "value": 2 }""", 16, 255, 72, 0)]
    [InlineData("""{ "type": "hue", "degrees": 180 }""", 16, 35, 135, 185)]
    [InlineData("""{ "type": "saturation", "amount": 2 }""", 16, 255, 82, 0)]
    [InlineData("""{ "type": "gaussianBlur", "sigma": 2 }""", 33, 45, 23, 11)]
    public void ImageFilterChangesTheColourByItsMatrixOrBlur(string filter, int x, int r, int g, int b)
    {
        // A (200, 100, 50) image on the left half over black.
        var frame = Frames(Render($$"""
            { "type": "image", "layerId": "a", "resourceId": "img", "from": 0, "to": 500, "width": 50, "filters": [ {{filter}} ] }
            """, Image(new SKColor(200, 100, 50), new SKColor(200, 100, 50))))[2];

        AssertColor(frame, x, 18, r, g, b);
    }

    [Fact]
    public void KeyframeAnimationEasesOpacityFromTheElementValue()
    {
        // No keyframe at 0, so the curve starts at the element's opacity 0; easeInQuad gives 0.25 halfway.
        var frames = Frames(Render("""
            { "type": "background", "layerId": "a", "from": 0, "to": 1000, "color": "#FFFFFF", "opacity": 0,
              "animation": { "duration": 1000, "parameters": [ { "parameter": "opacity", "function": "easeInQuad",
                "keyframes": [ { "time": 1, "value": 1 } ] } ] } },
            { "type": "background", "layerId": "b", "from": 0, "to": 1000, "color": "#FF0000", "x": 75, "width": 25,
              "animation": { "duration": 1000, "parameters": [ { "parameter": "x", "function": "linear",
                "keyframes": [ { "time": 1, "value": 75 } ] } ] } }
            """));

        AssertColor(frames[0], 32, 18, 0, 0, 0);
        // easeInQuad at half time gives 0.5 squared = 0.25, and 0.25 of white 255 is about 64.
        AssertColor(frames[5], 32, 18, 64, 64, 64);
        // The x curve starts at the element's 75 %, in pixels like its keyframe, so the red box stays put.
        AssertColor(frames[0], 56, 18, 255, 0, 0);
    }

    [Theory]
    [InlineData("debug", true)]
    [InlineData("error", false)]
    public void LogLevelChoosesTheDebugLines(string level, bool debugLines)
    {
        var (_, stderr) = RenderWithLog("""{ "type": "background", "layerId": "a", "from": 0, "to": 200, "color": "#FF0000" }""", "", level);

        Assert.Equal(debugLines, stderr.Contains("[Debug]"));
    }

    /// <summary>
    /// Renders at log level error and returns the output path.
    /// </summary>
    private string Render(string elements, string resources = "") => RenderWithLog(elements, resources, "error").Output;

    private (string Output, string Stderr) RenderWithLog(string elements, string resources, string logLevel)
    {
        var config = Path.Combine(_dir, "edit.json");
        // Layers a and b are always declared; the resources and elements fragments are spliced
        // into their arrays unchanged, so an empty resources string gives an empty array.
        File.WriteAllText(config, $$"""
            { "settings": { "video": { "fps": 10, "width": {{Width}}, "height": {{Height}} }, "audio": { "sampleRate": 48000, "bitrate": 64000 } },
              "layers": [ { "id": "a" }, { "id": "b" } ], "resources": [ {{resources}} ], "layerElements": [ {{elements}} ] }
            """);
        var output = Path.Combine(_dir, "out.mp4");
        var (exitCode, _, stderr) = RenderTests.RunProgram("--config-path", config, "--output-path", output,
            "--ffmpeg-path", RenderTests.FfmpegFolder, "--log-level", logLevel);
        // A nonzero exit fails the test and shows the program's stderr.
        Assert.True(exitCode == 0, stderr);
        return (output, stderr);
    }

    /// <summary>
    /// Writes a 64x36 PNG, left half one colour and right half the other, and returns its resource entry "img".
    /// </summary>
    private string Image(SKColor left, SKColor right)
    {
        var path = Path.Combine(_dir, "img.png");
        using var bitmap = new SKBitmap(Width, Height);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(right);
            // Width / 2 = 32, so columns 0 to 31 take the left colour and the rest keep the
            // cleared right colour.
            canvas.DrawRect(0, 0, Width / 2, Height, new SKPaint { Color = left });
        }
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, data.ToArray());
        // Returns a resource entry with id "img" for the caller to splice into the resources list.
        return $$"""{ "type": "imageAsset", "id": "img", "path": "{{path}}" }""";
    }

    private static void Generate(params string[] args)
    {
        // -y lets ffmpeg overwrite a file already in _dir, and -loglevel error keeps stderr to
        // real errors.
        var (exitCode, _, stderr, _) = RenderTests.RunRaw(Ffmpeg, new[] { "-loglevel", "error", "-y" }.Concat(args).ToArray());
        Assert.True(exitCode == 0, stderr);
    }

    /// <summary>
    /// The output's sound as mono 48 kHz samples.
    /// </summary>
    private static float[] Samples(string output)
    {
        // f32le gives 4 bytes per mono sample; the integer division drops any trailing partial
        // sample.
        var (_, _, _, bytes) = RenderTests.RunRaw(Ffmpeg, "-loglevel", "error", "-i", output, "-f", "f32le", "-ac", "1", "-ar", "48000", "-");
        var samples = new float[bytes.Length / 4];
        Buffer.BlockCopy(bytes, 0, samples, 0, samples.Length * 4);
        return samples;
    }

    /// <summary>
    /// Converts seconds to a sample index at 48 kHz and takes 4800 samples (0.1 s); for example
    /// 0.65 starts at sample 31200.
    /// </summary>
    private static float[] Window(float[] samples, double from) => samples.Skip((int)(from * 48000)).Take(4800).ToArray();

    private static double Rms(float[] s) => Math.Sqrt(s.Average(x => x * x));

    /// <summary>
    /// Chunk splits the raw rgb24 stream into 6912-byte frames, so index n is the frame at n / 10
    /// s.
    /// </summary>
    private static byte[][] Frames(string video) =>
        RenderTests.RunRaw(Ffmpeg, "-loglevel", "error", "-i", video, "-f", "rawvideo", "-pix_fmt", "rgb24", "-").Output.Chunk(Width * Height * 3).ToArray();

    /// <summary>
    /// Turns (x, y) into a pixel index and uses the shared check, which allows each channel to
    /// differ by less than 16.
    /// </summary>
    private static void AssertColor(byte[] frame, int x, int y, int r, int g, int b) => RenderTests.AssertColor(frame, y * Width + x, r, g, b);
}
