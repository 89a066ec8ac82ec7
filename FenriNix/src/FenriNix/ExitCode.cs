namespace FenriNix;

/// <summary>
/// Canonical exit codes for FenriNix.exe. The specific code lets
/// the parent app show a useful message without parsing subprocess output.
/// </summary>
internal enum ExitCode
{
    Success = 0,
    Error = 1,

    // 10-19: invocation/environment problems, the app couldn't even get OBS running
    InvalidArguments = 10,
    /// <summary>
    /// 11 to 14 correspond to Connect failures. 13 and 14 come from obs64.exe exit codes 252 and
    /// 254, and any other exit gives 12.
    /// </summary>
    RuntimeNotFound = 11,
    RuntimeStartFailed = 12,
    VersionMismatch = 13,
    MissingDependency = 14,
    ObsInitFailed = 15,

    // 20-29: capture target / encoder
    CaptureTargetNotFound = 20,
    NoEncoder = 21,

    // 30-39: recording
    RecordingStartFailed = 30,
    DiskFull = 31,
    RecordingError = 32,
    OutputPathNotWritable = 33,
    SignalTimeout = 34,
    StopTimeout = 35,

    // 40-49: recorder process itself
    EngineCrashed = 40,
}
