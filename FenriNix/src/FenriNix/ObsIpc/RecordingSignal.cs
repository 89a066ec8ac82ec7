namespace FenriNix.ObsIpc;

/// <summary>
/// A recording status signal, as returned by the recording query.
/// </summary>
internal record RecordingSignal(string Type, string Signal, int Code, string Error);
