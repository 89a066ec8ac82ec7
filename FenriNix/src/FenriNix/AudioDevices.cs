using System;
using System.Runtime.InteropServices;

namespace FenriNix;

/// <summary>
/// Win32 P/Invoke layer for capture devices: lists the waveIn devices and asks each one for the
/// audio endpoint id (DRV_QUERYFUNCTIONINSTANCEID) that OBS's wasapi_input_capture takes as device_id.
/// </summary>
internal static class AudioDevices
{
    private const uint DRV_QUERYFUNCTIONINSTANCEID = 0x0811;
    private const uint DRV_QUERYFUNCTIONINSTANCEIDSIZE = 0x0812;

    [DllImport("winmm.dll")] private static extern uint waveInGetNumDevs();
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)] private static extern uint waveInGetDevCapsW(UIntPtr uDeviceID, ref WAVEINCAPS pwic, uint cbwic);
    [DllImport("winmm.dll")] private static extern uint waveInMessage(IntPtr hwi, uint uMsg, out uint dw1, IntPtr dw2);
    [DllImport("winmm.dll")] private static extern uint waveInMessage(IntPtr hwi, uint uMsg, byte[] dw1, IntPtr dw2);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WAVEINCAPS
    {
        public ushort wMid;
        public ushort wPid;
        public uint vDriverVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szPname;
        public uint dwFormats;
        public ushort wChannels;
        public ushort wReserved1;
    }

    /// <summary>
    /// Returns the endpoint id of the capture device whose name matches <paramref name="name"/>
    /// (ignoring case), null when no name is given, and a warning plus null when none matches.
    /// waveIn names are cut to 31 characters, so a cut name matches the start of the given name.
    /// </summary>
    public static string? ResolveCaptureDeviceId(string? name, bool debug)
    {
        if (string.IsNullOrEmpty(name))
            return null;
        uint count = waveInGetNumDevs();
        for (uint i = 0; i < count; i++)
        {
            WAVEINCAPS caps = new WAVEINCAPS();
            if (waveInGetDevCapsW((UIntPtr)i, ref caps, (uint)Marshal.SizeOf<WAVEINCAPS>()) != 0)
                continue;
            string deviceName = caps.szPname ?? "";
            string? endpointId = GetEndpointId(i);
            if (debug) Console.WriteLine($" Microphone device {i}: \"{deviceName}\" id={endpointId}");
            bool matches = string.Equals(deviceName, name, StringComparison.OrdinalIgnoreCase) ||
                (deviceName.Length == 31 && name.StartsWith(deviceName, StringComparison.OrdinalIgnoreCase));
            if (matches && endpointId != null)
            {
                if (debug) Console.WriteLine($" Matched microphone: \"{deviceName}\" id={endpointId}");
                return endpointId;
            }
        }
        Console.Error.WriteLine($"Warning: microphone '{name}' not found; using the default microphone.");
        return null;
    }

    private static string? GetEndpointId(uint deviceId)
    {
        // The size is in bytes and includes the terminating null.
        if (waveInMessage((IntPtr)deviceId, DRV_QUERYFUNCTIONINSTANCEIDSIZE, out uint size, IntPtr.Zero) != 0 || size < 2)
            return null;
        byte[] buffer = new byte[size];
        if (waveInMessage((IntPtr)deviceId, DRV_QUERYFUNCTIONINSTANCEID, buffer, (IntPtr)size) != 0)
            return null;
        return System.Text.Encoding.Unicode.GetString(buffer).TrimEnd('\0');
    }
}
