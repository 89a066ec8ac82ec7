// Stand-in for the FFMediaToolkit package: FFmpegLoader, which points FFmpeg.AutoGen at the
// folder that holds the FFmpeg 7.1 shared libraries.
using FFmpeg.AutoGen;

namespace FFMediaToolkit;

/// <summary>
/// Loads the FFmpeg libraries (libavcodec.so.61 and the others of FFmpeg 7.1) from <see cref="FFmpegPath"/>.
/// </summary>
public static unsafe class FFmpegLoader
{
    private static bool _loaded;

    /// <summary>
    /// The folder with the FFmpeg libraries. Empty means the system's library search path.
    /// </summary>
    public static string FFmpegPath { get; set; } = string.Empty;

    /// <summary>
    /// Loads the libraries once; later calls do nothing. Throws <see cref="DllNotFoundException"/>
    /// when they are not in <see cref="FFmpegPath"/>.
    /// </summary>
    public static void LoadFFmpeg()
    {
        if (_loaded)
            return;

        ffmpeg.RootPath = FFmpegPath;
        try
        {
            // FFmpeg.AutoGen binds each function on its first call; these calls load libavutil,
            // libavcodec and libavformat (with their dependencies) from RootPath.
            ffmpeg.avutil_version();
            ffmpeg.avcodec_version();
            ffmpeg.avformat_version();
        }
        catch (NotSupportedException e)
        {
            throw new DllNotFoundException($"FFmpeg 7.1 libraries were not found in '{FFmpegPath}'.", e);
        }

        // Like the package, FFmpeg itself prints only errors (on stderr).
        ffmpeg.av_log_set_level(ffmpeg.AV_LOG_ERROR);
        _loaded = true;
    }

    /// <summary>
    /// Frees a stream's codec context, frame and packet, leaving each pointer null, so a second
    /// call does nothing.
    /// </summary>
    internal static void FreeCodec(ref AVCodecContext* codec, ref AVFrame* frame, ref AVPacket* packet)
    {
        fixed (AVCodecContext** c = &codec)
            ffmpeg.avcodec_free_context(c);
        fixed (AVFrame** f = &frame)
            ffmpeg.av_frame_free(f);
        fixed (AVPacket** p = &packet)
            ffmpeg.av_packet_free(p);
    }
}
