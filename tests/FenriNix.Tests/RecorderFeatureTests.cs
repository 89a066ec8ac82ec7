/*
 * Runs the built FenriNix.dll end to end for each feature and checks exit codes, stdout, stderr,
 * the engine's log files and the MP4 produced. Each test instance gets a fresh temporary home,
 * prepared by the repository's obs-studio-node install.sh. RecordAsync is the shared driver: it
 * launches the recorder at 320x240 and 25 fps, waits for "Recording started", stops it and gathers
 * every output. AssertRecorded checks for a successful run. StartXterm supplies a window to
 * capture, KillEngine simulates an engine crash, and Dispose kills any xterm and deletes the home.
 */
using System.Diagnostics;
using System.Text;
using Xunit;

namespace FenriNix.Tests;

/// <summary>
/// The recorder's capture, audio, webcam, preview, engine-failure and log-rotation features, each
/// through the built program run as its parent app runs it, with the OBS engine stand-in installed
/// into a temporary home.
/// The engine stand-in logs every call it gets, so its log shows what the recorder resolved.
/// </summary>
public class RecorderFeatureTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so every test gets its own home and no test sees
    /// another's logs or output.
    /// </summary>
    private readonly string _home = Directory.CreateTempSubdirectory("fenrinix-features-").FullName;
    private readonly string _output;
    /// <summary>
    /// Set only by StartXterm; Dispose handles the null left by tests that never start one.
    /// </summary>
    private Process? _xterm;

    public RecorderFeatureTests()
    {
        // The engine must be installed before any run, because every recorder launch gets -home
        // pointing at this directory.
        RecordingEndToEndTests.Run("bash", Path.Combine(RecordingEndToEndTests.FindRepoRoot(), "stubs", "obs-studio-node", "install.sh"), _home);
        _output = Path.Combine(_home, "r.mp4");
    }

    public void Dispose()
    {
        _xterm?.Kill();
        _xterm?.Dispose();
        Directory.Delete(_home, recursive: true);
    }

    [Theory]
    [InlineData("DISPLAY1", "")]
    [InlineData("5", "Warning: display index 5 not found; using primary.")]
    public async Task DisplayByIndexOrNameFallsBackToThePrimary(string display, string warning)
    {
        // "DISPLAY1" matches by name without a warning, while index 5 does not exist and falls
        // back with a warning. Both expect monitor 0 in the log.
        Result run = await RecordAsync(["-display", display]);

        AssertRecorded(run);
        Assert.Equal(warning, run.Stderr.Trim());
        Assert.Contains("monitor_capture, capture-source, {\"monitor\":0,\"method\":2,\"monitor_id\":\"\\\\\\\\?\\\\DISPLAY#XRANDR#", run.Log);
        // The video context is removed by the 64-bit uid it was created under.
        Assert.Matches(@"Video::RemoveVideoContext\(\d+\) -> 0\n", run.Log);
    }

    [Theory]
    [InlineData("-window", "{title}", 0, "\"window\":\"{title}:XTerm:xterm.exe\",\"method\":2,\"priority\":1")]
    [InlineData("-executable", "xterm", 0, ":XTerm:xterm.exe\",\"method\":2,\"priority\":2")]
    [InlineData("-window", "no such window", 20, "RECORDER_ERROR code=20 category=CaptureTargetNotFound: No visible window found with title containing 'no such window'")]
    public async Task CapturesAWindowByTitleOrExecutable(string option, string target, int exitCode, string expected)
    {
        // An xterm runs in every case, including the failing one, so the failure can only come
        // from the title not matching.
        string title = StartXterm();
        Result run = await RecordAsync([option, target.Replace("{title}", title)]);

        Assert.True(run.ExitCode == exitCode, run.Stderr);
        // Log and stderr are searched together: the success cases show up as source settings in
        // the engine log, while the failure case is a RECORDER_ERROR line on stderr.
        Assert.Contains(expected.Replace("{title}", title), run.Log + run.Stderr);
        if (exitCode == 0)
            AssertRecorded(run);
    }

    [Fact]
    public async Task GameCaptureFallsBackToWindowCapture()
    {
        string title = StartXterm();
        // The test expects game capture to time out after 10 s, warn, and add a window capture
        // source for the same window as a fallback.
        Result run = await RecordAsync(["-window", title, "-gamecapture"]);

        AssertRecorded(run);
        Assert.Contains("Warning: Game Capture did not acquire the target within 10 seconds; falling back to Window Capture.", run.Stderr);
        Assert.Contains($"game_capture, capture-source, {{\"capture_mode\":\"window\",\"window\":\"{title}:XTerm:xterm.exe\"", run.Log);
        Assert.Contains($"window_capture, capture-source-window-fallback, {{\"window\":\"{title}:XTerm:xterm.exe\"", run.Log);
        Assert.Contains("-window_id", run.Log);
    }

    [Theory]
    [InlineData("-noaudio|true", "video", "", "")]
    [InlineData("-mic|usb mic|-micgain|0.5", "video,audio", "microphone, {\"device_id\":\"{0.0.1.00000000}.{", "")]
    [InlineData("-mic|Nope", "video,audio", "microphone, {\"device_id\":\"default\"}", "Warning: microphone 'Nope' not found; using the default microphone.")]
    public async Task AudioOptionsPickTheStreamsAndMicrophone(string args, string streams, string micInLog, string warning)
    {
        // Options are joined with '|' so that values with spaces, like "usb mic", stay one
        // argument. FENRINIX_MICS is set to two names, which the lowercase "usb mic" must match.
        Result run = await RecordAsync(args.Split('|'), "FENRINIX_MICS", "USB Mic;Line In");

        AssertRecorded(run);
        Assert.Equal(warning, run.Stderr.Trim());
        Assert.Contains(micInLog, run.Log);
        // A system-audio source is expected exactly when a microphone source is expected. With
        // -noaudio, neither appears.
        Assert.Equal(micInLog.Length > 0, run.Log.Contains("wasapi_output_capture, system-audio"));
        if (args.Contains("-micgain"))
            Assert.Matches(@"Input::SetVolume\(\d+, 0\.5\)", run.Log);
        // ffprobe prints each stream's codec_type on its own line; joined with commas, this gives
        // "video" or "video,audio".
        string probe = RecordingEndToEndTests.Run("ffprobe", "-v", "error", "-show_entries", "stream=codec_type", "-of", "csv=p=0", _output);
        Assert.Equal(streams, string.Join(",", probe.Split('\n', StringSplitOptions.RemoveEmptyEntries)));
    }

    [Theory]
    [InlineData("cam one", @"dshow_input, webcam, {""video_device_id"":""Cam One:[^""]*USB#22VID_F000[\s\S]*SetPosition\(\d+, 240, 0\)")]
    [InlineData("No Cam", "Warning: webcam 'No Cam' not found; the webcam overlay is skipped.")]
    public async Task WebcamOverlayIsPlacedOrSkippedWithAWarning(string camera, string expected)
    {
        // The first pattern expects the camera found despite different case and, for top_right,
        // positioned at (240, 0). The second expects only the skip warning.
        Result run = await RecordAsync(["-webcam", camera, "-webcamlocation", "top_right"], "FENRINIX_CAMERAS", "Cam One");

        AssertRecorded(run);
        Assert.Matches(expected, run.Log + run.Stderr);
        // A dshow_input source may be logged only when the camera name matched.
        Assert.Equal(camera == "cam one", run.Log.Contains("dshow_input"));
    }

    [Fact]
    public async Task PreviewPrintsItsWindowBeforeRecording()
    {
        Result run = await RecordAsync(["-preview", "-previewwidth", "320", "-previewheight", "180"]);

        AssertRecorded(run);
        // The handle, pid and title vary between runs, so the pattern fixes only the line's shape
        // and the requested size.
        Assert.Matches(@"RECORDER_PREVIEW hwnd=\d+ pid=\d+ title=.+ width=320 height=180\n", run.Stdout);
        // The display must be resized to the preview size and later destroyed, in that order in
        // the log.
        Assert.Matches(@"OBS_content_resizeDisplay\(recorder-preview-\d+, 320, 180\) -> 0[\s\S]*OBS_content_destroyDisplay", run.Log);
    }

    [Theory]
    [InlineData(false, 13, "RECORDER_ERROR code=13 category=VersionMismatch")]
    [InlineData(true, 40, "RECORDER_ERROR code=40 category=EngineCrashed")]
    public async Task EngineFailuresGiveTheirExitCodes(bool killEngine, int exitCode, string error)
    {
        // A bad -obsversion must fail before recording starts. With no extra options, the engine
        // is killed by pid instead of sending Enter.
        Result run = await RecordAsync(killEngine ? [] : ["-obsversion", "nope"], stop: killEngine ? KillEngine : null);

        Assert.Equal(exitCode, run.ExitCode);
        Assert.Contains(error, run.Stderr);
        // "Recording started" appears only in the crash case, and no case may report completion.
        Assert.Equal(killEngine, run.Stdout.Contains("Recording started"));
        Assert.DoesNotContain("Recording complete", run.Stdout);
    }

    [Fact]
    public async Task OldEngineLogsAreTrimmedToTheNewestTen()
    {
        string logs = Path.Combine(_home, "obs-data", "node-obs", "logs");
        Directory.CreateDirectory(logs);
        // Twelve old logs are written with ages of 1 to 12 hours (old-00 newest, old-11 oldest)
        // before the run.
        for (int i = 0; i < 12; i++)
        {
            string log = Path.Combine(logs, $"old-{i:00}.txt");
            File.WriteAllText(log, "old");
            File.SetLastWriteTimeUtc(log, DateTime.UtcNow.AddHours(-1 - i));
        }
        AssertRecorded(await RecordAsync([]));

        string[] kept = Directory.GetFiles(logs).Select(Path.GetFileName).Order().ToArray()!;
        Assert.Equal(10, kept.Length);
        // The run adds its own log, so the 10 kept files are the nine newest old ones (old-00 to
        // old-08) plus the new one; old-09 to old-11 must be gone.
        Assert.Equal(Enumerable.Range(0, 9).Select(i => $"old-{i:00}.txt"), kept.Where(name => name.StartsWith("old-")));
    }

    private sealed record Result(int ExitCode, string Stdout, string Stderr, string Log);

    /// <summary>
    /// Runs the recorder into this test's home (320x240, 25 fps) with the given options, stops it with
    /// Enter (or <paramref name="stop"/>) 1.5 s after it reports the recording started, and returns its
    /// outputs with the engine's logs.
    /// </summary>
    private async Task<Result> RecordAsync(string[] args, string? variable = null, string? value = null, Action<Process>? stop = null)
    {
        // Stdin is redirected so that the default stop can send an empty line.
        ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // Output path, home, size and frame rate are fixed here; the test's options are appended
        // after them.
        foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "FenriNix.dll"), "-home", _home, "-output", _output,
                     "-width", "320", "-height", "240", "-framerate", "25" }.Concat(args))
            info.ArgumentList.Add(arg);
        if (variable != null)
            info.Environment[variable] = value;
        using Process recorder = Process.Start(info)!;
        // Stderr is drained in the background so the child cannot stall on a full pipe while
        // stdout is read line by line.
        Task<string> stderr = recorder.StandardError.ReadToEndAsync();

        StringBuilder stdout = new StringBuilder();
        string? line;
        // Reads until "Recording started". If the recorder exits first, ReadLine returns null, and
        // no stop is sent.
        while ((line = recorder.StandardOutput.ReadLine()) != null)
        {
            stdout.AppendLine(line);
            if (line.StartsWith("Recording started")) break;
        }
        if (line != null)
        {
            // The 1.5 s delay lets some frames be recorded before the stop, which by default
            // writes an empty line to stdin.
            await Task.Delay(1500);
            (stop ?? (p => p.StandardInput.WriteLine()))(recorder);
        }
        // The rest of stdout, where "Recording complete" appears, is read only after the stop.
        stdout.Append(await recorder.StandardOutput.ReadToEndAsync());
        Assert.True(recorder.WaitForExit(30_000));

        string logs = Path.Combine(_home, "obs-data", "node-obs", "logs");
        // All engine log files are concatenated. A run that never created the folder gives an
        // empty log, which still lets failure cases be checked.
        string log = Directory.Exists(logs) ? string.Concat(Directory.GetFiles(logs).Select(File.ReadAllText)) : "";
        // Carriage returns are removed so the patterns can end lines with \n alone.
        return new Result(recorder.ExitCode, stdout.ToString().Replace("\r", ""), await stderr, log);
    }

    private void AssertRecorded(Result run)
    {
        Assert.True(run.ExitCode == 0, run.Stderr);
        Assert.Contains("Recording complete: " + _output, run.Stdout);
        Assert.True(new FileInfo(_output).Length > 0);
    }

    /// <summary>Starts an xterm with a unique title and waits until the recorder could find it.</summary>
    private string StartXterm()
    {
        string title = "Rec " + Guid.NewGuid().ToString("N");
        _xterm = Process.Start("xterm", new[] { "-T", title })!;
        // Polls up to 50 times, 100 ms apart. If the window never shows up, the title is still
        // returned, and the test fails later on its own assertions.
        for (int i = 0; i < 50; i++)
        {
            try { WindowFinder.FindByTitle(title, false); break; }
            catch (ArgumentException) { Thread.Sleep(100); }
        }
        return title;
    }

    /// <summary>Kills the engine process that the recorder started (its child running the stand-in), by pid.</summary>
    private static void KillEngine(Process recorder)
    {
        // Each process has a /proc directory named by its numeric pid; other entries are skipped.
        foreach (string dir in Directory.GetDirectories("/proc").Where(d => char.IsDigit(Path.GetFileName(d)[0])))
        {
            string stat;
            // A process can exit during the scan, so a stat file that cannot be read is skipped.
            try { stat = File.ReadAllText(Path.Combine(dir, "stat")); }
            catch (IOException) { continue; }
            // The command name in stat is in parentheses and may contain spaces, so fields are
            // split after the last ')'. For "812 (dotnet) S 790 …", fields[0] is "S" and
            // fields[1], the parent pid, is "790".
            string[] fields = stat[(stat.LastIndexOf(')') + 2)..].Split(' ');
            // Only a direct child of this recorder whose command line contains ObsStub.dll is
            // killed, and at most one.
            if (fields[1] == recorder.Id.ToString() && File.ReadAllText(Path.Combine(dir, "cmdline")).Contains("ObsStub.dll"))
            {
                using Process engine = Process.GetProcessById(int.Parse(Path.GetFileName(dir)));
                engine.Kill();
                return;
            }
        }
        // The test fails if the recorder has no such child at the time of the stop.
        Assert.Fail("no engine process under the recorder");
    }
}
