/*
 * Checks the recorder's exit codes in two ways. RecorderException.FromOutputSignal must turn an
 * output signal code plus a starting-or-running flag into the right ExitCode. The built
 * FenriNix.dll, launched through dotnet with invalid options, must exit with the expected code,
 * print the expected message on stderr and write no r.mp4 into the home.
 */
using System.Diagnostics;
using Xunit;

namespace FenriNix.Tests;

/// <summary>
/// Exit codes of the recorder: the OBS output signal mapping, and the validation failures of the
/// built program run as its parent app runs it.
/// </summary>
public class RecorderExitCodeTests
{
    [Theory]
    [InlineData(-1, true, ExitCode.OutputPathNotWritable)]
    [InlineData(-7, false, ExitCode.DiskFull)]
    [InlineData(-4, true, ExitCode.RecordingStartFailed)]
    [InlineData(-4, false, ExitCode.RecordingError)]
    internal void FromOutputSignalMapsObsCodes(int code, bool isStart, ExitCode expected)
    {
        Assert.Equal(expected, RecorderException.FromOutputSignal(code, "error", isStart));
    }

    [Theory]
    [InlineData("-output x.txt", 10, "Output file must have a .mp4 extension")]
    [InlineData("-framerate 10", 1, "Framerate must be between 25 and 60.")]
    [InlineData("-home {home} -output {home}/r.mp4", 11, "OBS runtime not found")]
    public async Task InvalidStartExitsWithItsCode(string arguments, int expectedCode, string expectedMessage)
    {
        // The third case uses this new empty directory as -home, so no OBS runtime is found there
        // and the exit code is 11.
        string home = Directory.CreateTempSubdirectory("fenrinix-empty-").FullName;
        ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "FenriNix.dll"));
        // Placeholders are filled in first, then the string is split on single spaces into
        // separate arguments.
        foreach (string arg in arguments.Replace("{home}", home).Split(' '))
            info.ArgumentList.Add(arg);
        using Process recorder = Process.Start(info)!;
        // Stdout is drained in the background while stderr is read to the end, so neither pipe can
        // fill and stall the child. Stdout only serves as the message of the last assertion.
        Task<string> stdout = recorder.StandardOutput.ReadToEndAsync();
        string stderr = await recorder.StandardError.ReadToEndAsync();
        Assert.True(recorder.WaitForExit(30_000));

        Assert.Equal(expectedCode, recorder.ExitCode);
        Assert.Contains(expectedMessage, stderr);
        Assert.False(File.Exists(Path.Combine(home, "r.mp4")), await stdout);
    }
}
