// Stand-in for the FFMediaToolkit package: the video stream of a file being written.
using FFMediaToolkit.Graphics;
using FFmpeg.AutoGen;

namespace FFMediaToolkit.Encoding;

/// <summary>
/// Converts images to YUV 4:2:0 and encodes them with libx264.
/// </summary>
public sealed unsafe class VideoOutputStream
{
    private readonly AVFormatContext* _format;
    private readonly AVStream* _stream;
    private AVCodecContext* _codec;
    private AVFrame* _frame;
    private AVPacket* _packet;
    private SwsContext* _sws;

    internal VideoOutputStream(AVFormatContext* format, VideoEncoderSettings settings)
    {
        _format = format;
        // settings.Codec is never read: libx264 is always looked up by name here, while
        // FFMediaToolkit picks the encoder from the codec in the settings.
        var encoder = ffmpeg.avcodec_find_encoder_by_name("libx264");
        if (encoder == null)
            throw new FFmpegException("FFmpeg was built without the libx264 encoder.");

        _codec = ffmpeg.avcodec_alloc_context3(encoder);
        _codec->width = settings.VideoWidth;
        _codec->height = settings.VideoHeight;
        _codec->time_base = new AVRational { num = 1, den = settings.Framerate };
        _codec->framerate = new AVRational { num = settings.Framerate, den = 1 };
        _codec->pix_fmt = AVPixelFormat.AV_PIX_FMT_YUV420P;
        ffmpeg.av_opt_set(_codec->priv_data, "preset", settings.EncoderPreset.ToString().ToLowerInvariant(), 0);
        _stream = MediaOutput.AddStream(format, _codec, encoder);
        _stream->avg_frame_rate = _codec->framerate;

        _frame = ffmpeg.av_frame_alloc();
        _frame->format = (int)_codec->pix_fmt;
        _frame->width = _codec->width;
        _frame->height = _codec->height;
        FFmpegException.Check(ffmpeg.av_frame_get_buffer(_frame, 0), "allocate video frame");
        _packet = ffmpeg.av_packet_alloc();
    }

    /// <summary>
    /// Encodes <paramref name="frame"/>, scaled to the stream's size if needed, shown from
    /// <paramref name="customTime"/> on (rounded to the stream's frame rate).
    /// </summary>
    public void AddFrame(ImageData frame, TimeSpan customTime)
    {
        FFmpegException.Check(ffmpeg.av_frame_make_writable(_frame), "prepare video frame");
        _sws = ffmpeg.sws_getCachedContext(_sws, frame.Width, frame.Height, (AVPixelFormat)frame.PixelFormat,
            _codec->width, _codec->height, _codec->pix_fmt, ffmpeg.SWS_BICUBIC, null, null, null);
        fixed (byte* pixels = frame.Data)
        {
            ffmpeg.sws_scale(_sws, new[] { pixels }, new[] { frame.Stride }, 0, frame.Height,
                _frame->data.ToArray(), _frame->linesize.ToArray());
        }

        _frame->pts = (long)Math.Round(customTime.TotalSeconds / ffmpeg.av_q2d(_codec->time_base));
        MediaOutput.Encode(_format, _stream, _codec, _packet, _frame);
    }

    internal void Flush() => MediaOutput.Encode(_format, _stream, _codec, _packet, null);

    internal void Free()
    {
        FFmpegLoader.FreeCodec(ref _codec, ref _frame, ref _packet);
        ffmpeg.sws_freeContext(_sws);
        _sws = null;
    }
}
