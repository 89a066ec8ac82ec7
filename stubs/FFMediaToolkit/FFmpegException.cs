// Stand-in for the FFMediaToolkit package: the exception thrown when an FFmpeg call fails.
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace FFMediaToolkit;

/// <summary>
/// An FFmpeg call failed; the message names the step and FFmpeg's error text.
/// </summary>
public class FFmpegException : Exception
{
    internal FFmpegException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// Returns <paramref name="result"/> when it is not negative, otherwise throws with FFmpeg's
    /// text for that error code.
    /// </summary>
    internal static unsafe int Check(int result, string step)
    {
        if (result >= 0)
            return result;

        const int size = 1024;
        var text = stackalloc byte[size];
        ffmpeg.av_strerror(result, text, size);
        throw new FFmpegException($"Cannot {step}: {Marshal.PtrToStringAnsi((IntPtr)text)} ({result})");
    }
}
