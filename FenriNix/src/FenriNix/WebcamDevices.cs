using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace FenriNix;

/// <summary>
/// Win32 P/Invoke layer for cameras: lists the present video camera device interfaces through
/// the configuration manager and builds the video_device_id that OBS's dshow_input takes.
/// </summary>
internal static class WebcamDevices
{
    /// <summary>KSCATEGORY_VIDEO_CAMERA.</summary>
    private static Guid _cameraClass = new Guid("e5323777-f976-4f5b-9b55-b94699c46e44");
    private const uint CR_SUCCESS = 0;
    private const uint CR_BUFFER_SMALL = 0x1A;

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)] private static extern uint CM_Get_Device_Interface_List_SizeW(out uint pulLen, ref Guid InterfaceClassGuid, string? pDeviceID, uint ulFlags);
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)] private static extern uint CM_Get_Device_Interface_ListW(ref Guid InterfaceClassGuid, string? pDeviceID, char[] Buffer, uint BufferLen, uint ulFlags);
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)] private static extern uint CM_Get_Device_Interface_PropertyW(string pszDeviceInterface, ref DEVPROPKEY PropertyKey, out uint PropertyType, byte[]? PropertyBuffer, ref uint PropertyBufferSize, uint ulFlags);

    private struct DEVPROPKEY { public Guid fmtid; public uint pid; }

    /// <summary>
    /// Returns "name:path" for the camera whose friendly name matches <paramref name="name"/>
    /// (ignoring case), each part encoded as window tokens are; a warning and null when none matches.
    /// </summary>
    public static string? ResolveWebcamId(string name, bool debug)
    {
        foreach (string path in GetCameraInterfaces())
        {
            string deviceName = GetFriendlyName(path);
            if (debug) Console.WriteLine($" Webcam device: \"{deviceName}\" {path}");
            if (string.Equals(deviceName, name, StringComparison.OrdinalIgnoreCase))
            {
                string id = $"{Encode(deviceName)}:{Encode(path)}";
                if (debug) Console.WriteLine($" Matched webcam: {id}");
                return id;
            }
        }
        Console.Error.WriteLine($"Warning: webcam '{name}' not found; the webcam overlay is skipped.");
        return null;
    }

    /// <summary>The same escape as WindowFinder's window token: '#' first, then ':'.</summary>
    private static string Encode(string value) => value.Replace("#", "#22").Replace(":", "#3A");

    private static List<string> GetCameraInterfaces()
    {
        List<string> paths = new List<string>();
        char[] buffer;
        uint result;
        // The list can grow between the size query and the list call; then the size is asked again.
        do
        {
            if (CM_Get_Device_Interface_List_SizeW(out uint length, ref _cameraClass, null, 0) != CR_SUCCESS)
                return paths;
            buffer = new char[length];
            result = CM_Get_Device_Interface_ListW(ref _cameraClass, null, buffer, length, 0);
        } while (result == CR_BUFFER_SMALL);
        if (result != CR_SUCCESS)
            return paths;
        // The buffer is a list of null-terminated strings ended by an empty one.
        foreach (string path in new string(buffer).Split('\0'))
            if (path.Length > 0) paths.Add(path);
        return paths;
    }

    private static string GetFriendlyName(string path)
    {
        // DEVPKEY_DeviceInterface_FriendlyName
        DEVPROPKEY key = new DEVPROPKEY { fmtid = new Guid("026e516e-b814-414b-83cd-856d6fef4822"), pid = 2 };
        uint size = 0;
        CM_Get_Device_Interface_PropertyW(path, ref key, out _, null, ref size, 0);
        if (size == 0)
            return "";
        byte[] buffer = new byte[size];
        if (CM_Get_Device_Interface_PropertyW(path, ref key, out _, buffer, ref size, 0) != CR_SUCCESS)
            return "";
        return System.Text.Encoding.Unicode.GetString(buffer, 0, (int)size).TrimEnd('\0');
    }
}
