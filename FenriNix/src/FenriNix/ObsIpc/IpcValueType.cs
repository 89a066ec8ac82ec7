namespace FenriNix.ObsIpc;

/// <summary>
/// Type tags of IPC values.
/// </summary>
internal enum IpcValueType : uint
{
    /// <summary>
    /// Numeric tags are part of the wire format and must not be renumbered.
    /// </summary>
    Null   = 0,
    Float  = 1,
    Double = 2,
    Int32  = 3,
    Int64  = 4,
    UInt32 = 5,
    UInt64 = 6,
    String = 7,
    Binary = 8,
}
