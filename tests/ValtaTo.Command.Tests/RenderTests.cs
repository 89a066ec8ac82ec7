/*
 * Runs the built ValtaTo.Command program as its users do and checks what it writes.
 * RendersConfigToMp4WithProgress passes an inline config through --config-json. It then checks for
 * the final progress notification on stdout, reads the stream info from ffmpeg, and decodes a
 * frame at 0.5 s to test two pixels. Two further tests cover flag and config errors by exit code
 * and stderr. RunRaw runs each child process and returns stdout both as text and as raw bytes.
 * FfmpegFolder, RunProgram, RunRaw and AssertColor are internal because ElementRenderTests also
 * uses them.
 */
using System.Diagnostics;
using SkiaSharp;
using Xunit;

namespace ValtaTo.Command.Tests;

/// <summary>
/// Runs the built program as its users do and checks what it writes.
/// </summary>
public class RenderTests
{
    /// <summary>
    /// Static fields initialise in declaration order, so RepoRoot must stay above FfmpegFolder,
    /// which is built from it.
    /// </summary>
    private static readonly string RepoRoot = FindRepoRoot();
    internal static readonly string FfmpegFolder = Path.Combine(RepoRoot, "stubs", "ffmpeg");

    [Fact]
    public void RendersConfigToMp4WithProgress()
    {
        var dir = Directory.CreateTempSubdirectory("render-test-").FullName;
        var imagePath = Path.Combine(dir, "blue.png");
        using (var bitmap = new SKBitmap(64, 64))
        {
            bitmap.Erase(SKColors.Blue);
            using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            File.WriteAllBytes(imagePath, data.ToArray());
        }

        var config = $$"""
        {
          "settings": { "video": { "fps": 10, "width": 320, "height": 180, "bgColor": "#000000" },
                        "audio": { "sampleRate": 48000, "bitrate": 128000 } },
          "layers": [ { "id": "bg" }, { "id": "top" } ],
          "resources": [
            { "type": "imageAsset", "id": "img", "path": "{{imagePath}}" },
            { "type": "fontAsset", "id": "font", "font": "DejaVu Sans", "fontStyle": "bold", "fontSize": 24 }
          ],
          "layerElements": [
            { "type": "background", "layerId": "bg", "from": 0, "to": 1000, "color": "#FF0000" },
            { "type": "transition", "layerId": "bg", "from": 0, "to": 1000, "name": "wipeRight",
              "fromDetails": { "type": "background", "color": "#FF0000" }, "toDetails": { "type": "background", "color": "#00FF00" } },
            { "type": "image", "layerId": "top", "resourceId": "img", "from": 0, "to": 1000,
              "x": 50, "y": 0, "width": 50, "height": 100, "filters": [ { "type": "grayscale" } ] },
            { "type": "text", "layerId": "top", "resourceId": "font", "from": 0, "to": 1000,
              "text": "Hi", "color": "#FFFFFF", "x": 0, "y": 0, "width": 50, "height": 30 }
          ]
        }
        """;
        var output = Path.Combine(dir, "out.mp4");

        // The finally block removes the temporary folder even when a check inside CheckRender
        // fails.
        try
        {
            CheckRender(config, output);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    private static void CheckRender(string config, string output)
    {
        var (exitCode, stdout, stderr) = RunProgram("--config-json", config, "--output-path", output, "--ffmpeg-path", FfmpegFolder);

        Assert.True(exitCode == 0, stderr);
        // The final progress notification must appear verbatim in stdout, with progress 100 and
        // its keys in this order.
        Assert.Contains("{\"method\":\"progress\",\"params\":{\"progress\":100},\"jsonrpc\":\"2.0\"}", stdout);

        // ffmpeg with only an input prints the stream info to stderr, so the exit code is
        // discarded and the third value is checked.
        var (_, _, info) = Run(Path.Combine(FfmpegFolder, "ffmpeg"), "-hide_banner", "-i", output);
        Assert.Contains("Video: h264", info);
        Assert.Contains("320x180", info);
        Assert.Contains("Audio: aac", info);

        // Left half: the wipe from red to green has passed; right half: the blue image turned gray
        // by its filter.
        var frame = DecodeFrame(output, 0.5);
        // Index 320 * 90 + 40 is row 90, column 40, in the left half, where by 0.5 s the wipe
        // shows green.
        AssertColor(frame, 320 * 90 + 40, 0, 255, 0);
        var (r, g, b) = Pixel(frame, 320 * 90 + 240);
        // The grayscale blue must have equal channels and stay dark, between 1 and 79.
        Assert.True(r == g && g == b && r > 0 && r < 80, $"grayscale pixel {r},{g},{b}");
    }

    [Fact]
    public void BothConfigFlagsExitWithOne()
    {
        // With both config flags given, the run must exit with code 1 and name the conflict.
        var (exitCode, _, stderr) = RunProgram("--config-json", "{}", "--config-path", "edit.json", "--output-path", "out.mp4");

        Assert.Equal(1, exitCode);
        Assert.Contains("Both --config-json and --config-path flags were provided", stderr);
    }

    [Fact]
    public void ConfigErrorsExitWithTheirMessage()
    {
        var (exitCode, _, stderr) = RunProgram("--config-json", """{ "settings": { "video": { "fps": 25 } } }""",
            "--output-path", Path.Combine(Path.GetTempPath(), "never.mp4"), "--ffmpeg-path", FfmpegFolder);

        Assert.NotEqual(0, exitCode);
        Assert.Contains("Video settings object format incorrect. Required fields: fps, width, height", stderr);
    }

    private static byte[] DecodeFrame(string video, double seconds)
    {
        // Invariant culture keeps the seek time as "0.5" in any locale; -ss before -i seeks the
        // input, and a single rgb24 frame is written to stdout.
        var (exitCode, _, _, bytes) = RunRaw(Path.Combine(FfmpegFolder, "ffmpeg"), "-loglevel", "error", "-ss",
            seconds.ToString(System.Globalization.CultureInfo.InvariantCulture), "-i", video,
            "-frames:v", "1", "-f", "rawvideo", "-pix_fmt", "rgb24", "-");
        Assert.Equal(0, exitCode);
        return bytes;
    }

    private static (int R, int G, int B) Pixel(byte[] rgb, int index) => (rgb[index * 3], rgb[index * 3 + 1], rgb[index * 3 + 2]);

    internal static void AssertColor(byte[] rgb, int index, int r, int g, int b)
    {
        var p = Pixel(rgb, index);
        // Each channel may differ by at most 15 to allow for encoding loss.
        Assert.True(Math.Abs(p.R - r) < 16 && Math.Abs(p.G - g) < 16 && Math.Abs(p.B - b) < 16, $"pixel {p} expected {r},{g},{b}");
    }

    internal static (int, string, string) RunProgram(params string[] args)
    {
        var dll = Path.Combine(AppContext.BaseDirectory, "ValtaTo.Command.dll");
        // Runs the built DLL next to the test assembly through dotnet, with the given arguments
        // after it.
        return Run("dotnet", new[] { dll }.Concat(args).ToArray());
    }

    private static (int, string, string) Run(string file, params string[] args)
    {
        var (exitCode, stdout, stderr, _) = RunRaw(file, args);
        return (exitCode, stdout, stderr);
    }

    internal static (int ExitCode, string Stdout, string Stderr, byte[] Output) RunRaw(string file, params string[] args)
    {
        // ArgumentList passes each argument as one unit, so paths and inline JSON need no quoting.
        var startInfo = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) startInfo.ArgumentList.Add(arg);
        using var process = Process.Start(startInfo)!;
        // Stderr is read asynchronously while stdout is copied, so neither pipe can stall the
        // child; stdout is copied as raw bytes so binary frames and samples stay intact.
        var stderr = process.StandardError.ReadToEndAsync();
        using var stdout = new MemoryStream();
        process.StandardOutput.BaseStream.CopyTo(stdout);
        process.WaitForExit();
        var bytes = stdout.ToArray();
        // The same stdout bytes are returned both as UTF-8 text for message checks and raw for
        // decoding.
        return (process.ExitCode, System.Text.Encoding.UTF8.GetString(bytes), stderr.Result, bytes);
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "stubs", "ffmpeg", "ffmpeg"))) dir = dir.Parent;
        return dir!.FullName;
    }
}
