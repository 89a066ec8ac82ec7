/*
 * Runs the recorder the way its parent app does, in a temporary home where the engine has been
 * installed by a script, and checks the recorded file. The test starts the DLL through dotnet with
 * size and rate flags. It waits for the start line on stdout, lets two seconds pass, and stops the
 * recording with an empty line on stdin. It then checks the exit code and the completion line, and
 * uses ffprobe to confirm codec, size and frame rate. Run, Capture and FindRepoRoot are shared
 * helpers, marked internal.
 */
using System.Diagnostics;
using Xunit;

namespace FenriNix.Tests;

/// <summary>
/// Runs the built recorder as its parent app does, with the OBS engine stand-in installed into a
/// temporary home, and checks the file it writes.
/// </summary>
public class RecordingEndToEndTests
{
    [Fact]
    public async Task RecordsTheDisplayUntilEnter()
    {
        string root = FindRepoRoot();
        // A fresh temporary home per run, so the installed engine files and the output never mix
        // with another run's.
        string home = Directory.CreateTempSubdirectory("fenrinix-home-").FullName;
        Run("bash", Path.Combine(root, "stubs", "obs-studio-node", "install.sh"), home);
        string output = Path.Combine(home, "r.mp4");

        ProcessStartInfo info = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // The first argument is the built recorder DLL next to the test assembly, so dotnet runs
        // it as an app; the rest are its flags.
        foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "FenriNix.dll"), "-home", home, "-output", output,
                     "-width", "320", "-height", "240", "-framerate", "25" })
            info.ArgumentList.Add(arg);
        using Process recorder = Process.Start(info)!;
        // Stderr is drained in the background while stdout is read here, so a full stderr pipe
        // cannot block the recorder.
        Task<string> stderr = recorder.StandardError.ReadToEndAsync();

        string? line;
        // Skips stdout lines until one starts with "Recording started"; a null line means stdout
        // closed first, and the next line reports that together with stderr.
        while ((line = recorder.StandardOutput.ReadLine()) != null && !line.StartsWith("Recording started")) { }
        if (line == null) Assert.Fail("no 'Recording started': " + await stderr);
        await Task.Delay(2000);
        // The empty line acts as the Enter key press that stops the recording.
        recorder.StandardInput.WriteLine();
        string rest = recorder.StandardOutput.ReadToEnd();
        // Allows up to 30 s for the recorder to finish the file and exit after being stopped.
        Assert.True(recorder.WaitForExit(30_000));

        Assert.True(recorder.ExitCode == 0, await stderr);
        Assert.Contains("Recording complete: " + output, rest);
        string probe = Run("ffprobe", "-v", "error", "-select_streams", "v:0",
            "-show_entries", "stream=codec_name,width,height,avg_frame_rate", "-of", "csv=p=0", output);
        // With csv=p=0 ffprobe prints only the values, so a 320x240 H.264 stream at 25 fps gives
        // exactly "h264,320,240,25/1".
        Assert.Equal("h264,320,240,25/1", probe.Trim());
        // This is reached only when every assertion above has passed.
        Directory.Delete(home, recursive: true);
    }

    internal static string Run(string program, params string[] args)
    {
        // Throws through the assertion on a nonzero exit, with the program's stderr in the
        // message; otherwise returns stdout.
        var (exitCode, stdout, stderr) = Capture(program, args);
        Assert.True(exitCode == 0, $"{program} failed: {stderr}");
        return stdout;
    }

    internal static (int ExitCode, string Stdout, string Stderr) Capture(string program, params string[] args)
    {
        using Process process = Process.Start(new ProcessStartInfo(program, args)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        // Stderr is read asynchronously while stdout is read to the end, so neither pipe can fill
        // and stall the child.
        Task<string> stderr = process.StandardError.ReadToEndAsync();
        string stdout = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, stdout, stderr.Result);
    }

    internal static string FindRepoRoot()
    {
        string dir = AppContext.BaseDirectory;
        // Walks up from the test binaries until it reaches the folder that holds Welmera.sln, and
        // throws once GetDirectoryName returns null at the filesystem root.
        while (!File.Exists(Path.Combine(dir, "Welmera.sln")))
            dir = Path.GetDirectoryName(dir) ?? throw new DirectoryNotFoundException("Welmera.sln not found");
        return dir;
    }
}
