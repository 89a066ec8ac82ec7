// Stand-in for the FFMediaToolkit package: an opened media file for decoding.
using FFmpeg.AutoGen;

namespace FFMediaToolkit.Decoding;

/// <summary>
/// A media file opened with FFmpeg, with its video stream when asked for and present.
/// </summary>
public sealed unsafe class MediaFile : IDisposable
{
    private AVFormatContext* _format;

    private MediaFile(AVFormatContext* format)
    {
        _format = format;
    }

    /// <summary>The file's video stream, or null when it has none or it was not asked for.</summary>
    public VideoStream Video { get; private set; }

    public bool HasVideo => Video != null;

    /// <summary>
    /// Opens the file and its streams named by <see cref="MediaOptions.StreamsToLoad"/>; throws
    /// <see cref="FFmpegException"/> when FFmpeg cannot read it.
    /// </summary>
    public static MediaFile Open(string path, MediaOptions options)
    {
        FFmpegLoader.LoadFFmpeg();

        AVFormatContext* format = null;
        FFmpegException.Check(ffmpeg.avformat_open_input(&format, path, null, null), $"open '{path}'");
        var file = new MediaFile(format);
        FFmpegException.Check(ffmpeg.avformat_find_stream_info(format, null), $"read stream info of '{path}'");

        if ((options.StreamsToLoad & MediaMode.Video) != 0)
        {
            var index = ffmpeg.av_find_best_stream(format, AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, null, 0);
            if (index >= 0)
                file.Video = new VideoStream(format, format->streams[index], options.VideoPixelFormat);
        }

        return file;
    }

    public void Dispose()
    {
        Video?.Dispose();
        var format = _format;
        ffmpeg.avformat_close_input(&format);
        _format = null;
    }
}
