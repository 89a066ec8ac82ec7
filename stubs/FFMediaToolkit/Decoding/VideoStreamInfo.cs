// Stand-in for the FFMediaToolkit package: facts about a video stream.
using System.Drawing;
using FFmpeg.AutoGen;

namespace FFMediaToolkit.Decoding;

/// <summary>
/// Frame size, duration and display rotation of a video stream.
/// </summary>
public sealed unsafe class VideoStreamInfo
{
    internal VideoStreamInfo(AVFormatContext* format, AVStream* stream)
    {
        FrameSize = new Size(stream->codecpar->width, stream->codecpar->height);
        Duration = stream->duration != ffmpeg.AV_NOPTS_VALUE
            ? TimeSpan.FromSeconds(stream->duration * ffmpeg.av_q2d(stream->time_base))
            : TimeSpan.FromSeconds(format->duration / (double)ffmpeg.AV_TIME_BASE);

        var sideData = ffmpeg.av_packet_side_data_get(stream->codecpar->coded_side_data,
            stream->codecpar->nb_coded_side_data, AVPacketSideDataType.AV_PKT_DATA_DISPLAYMATRIX);
        if (sideData != null)
        {
            // av_display_rotation_get gives the counter-clockwise angle in (-180, 180]; a phone
            // video tagged "rotate=90" has -90 there and 90 here.
            var counterClockwise = ffmpeg.av_display_rotation_get(*(int_array9*)sideData->data);
            if (!double.IsNaN(counterClockwise))
                Rotation = (Math.Round(-counterClockwise, 2) % 360 + 360) % 360;
        }
    }

    /// <summary>Size of the decoded frames, before any rotation.</summary>
    public Size FrameSize { get; }

    public TimeSpan Duration { get; }

    /// <summary>
    /// Degrees in [0, 360) that a player turns the decoded picture clockwise to show it upright,
    /// from the stream's display matrix; 0 without one.
    /// </summary>
    public double Rotation { get; }
}
