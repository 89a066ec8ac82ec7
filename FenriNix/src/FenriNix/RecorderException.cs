namespace FenriNix;

/// <summary>
/// A failure that ends the recorder with a specific <see cref="ExitCode"/>. Program.cs prints
/// the message and returns the code.
/// </summary>
internal class RecorderException : Exception
{
    public RecorderException(ExitCode code, string message, Exception? inner = null) : base(message, inner)
    {
        Code = code;
    }

    public ExitCode Code { get; }

    /// <summary>
    /// Maps an OBS output signal code to its exit code: -1 (bad path) and -7 (no space) have their
    /// own codes; any other failure is a start failure while starting and a recording error after.
    /// </summary>
    public static ExitCode FromOutputSignal(int code, string error, bool isStart) => code switch
    {
        -1 => ExitCode.OutputPathNotWritable,
        -7 => ExitCode.DiskFull,
        _ => isStart ? ExitCode.RecordingStartFailed : ExitCode.RecordingError,
    };
}
