// Stand-in for the FFMediaToolkit package: decoding of a video stream into image buffers.
using FFMediaToolkit.Graphics;
using FFmpeg.AutoGen;

namespace FFMediaToolkit.Decoding;

/// <summary>
/// The video stream of a <see cref="MediaFile"/>. Frames are decoded in order or at a time and
/// converted into the file's <see cref="MediaOptions.VideoPixelFormat"/>.
/// </summary>
public sealed unsafe class VideoStream : IDisposable
{
    /// <summary>
    /// Requests this far or less ahead of the current frame are reached by decoding on; others
    /// seek to the key frame before them first.
    /// </summary>
    private static readonly TimeSpan SeekThreshold = TimeSpan.FromSeconds(1);

    private readonly AVFormatContext* _format;
    private readonly AVStream* _stream;
    private readonly AVPixelFormat _pixelFormat;
    private readonly long _startTime;
    private AVCodecContext* _codec;
    private AVFrame* _frame;
    private AVPacket* _packet;
    private SwsContext* _sws;
    private bool _hasFrame;

    internal VideoStream(AVFormatContext* format, AVStream* stream, ImagePixelFormat pixelFormat)
    {
        _format = format;
        _stream = stream;
        _pixelFormat = (AVPixelFormat)pixelFormat;
        _startTime = stream->start_time == ffmpeg.AV_NOPTS_VALUE ? 0 : stream->start_time;
        Info = new VideoStreamInfo(format, stream);

        var decoder = ffmpeg.avcodec_find_decoder(stream->codecpar->codec_id);
        if (decoder == null)
            throw new FFmpegException($"Cannot decode video codec {stream->codecpar->codec_id}.");

        _codec = ffmpeg.avcodec_alloc_context3(decoder);
        FFmpegException.Check(ffmpeg.avcodec_parameters_to_context(_codec, stream->codecpar), "read video codec parameters");
        _codec->pkt_timebase = stream->time_base;
        FFmpegException.Check(ffmpeg.avcodec_open2(_codec, decoder, null), "open video decoder");
        _frame = ffmpeg.av_frame_alloc();
        _packet = ffmpeg.av_packet_alloc();
    }

    public VideoStreamInfo Info { get; }

    /// <summary>Time of the last decoded frame from the stream's start; zero before the first.</summary>
    public TimeSpan Position { get; private set; }

    /// <summary>
    /// Length of the current frame, from the frame or else from the stream's average frame rate.
    /// </summary>
    private TimeSpan FrameDuration => _frame->duration > 0
        ? ToTimeSpan(_frame->duration)
        : _stream->avg_frame_rate.num > 0
            ? TimeSpan.FromSeconds(_stream->avg_frame_rate.den / (double)_stream->avg_frame_rate.num)
            : TimeSpan.Zero;

    /// <summary>
    /// Decodes the frame shown at <paramref name="time"/> (the last one starting at or before it,
    /// or the first frame for earlier times) into <paramref name="buffer"/>. Returns false when
    /// the stream ends before that time.
    /// </summary>
    public bool TryGetFrame(TimeSpan time, byte[] buffer)
    {
        // A new stream stands at its start (Position zero), so early times are decoded from there.
        if (time < Position || time - Position > SeekThreshold)
            Seek(time);

        while (!_hasFrame || Position + FrameDuration <= time)
        {
            if (!ReadNextFrame())
                return false;
        }

        Convert(buffer);
        return true;
    }

    /// <summary>
    /// Decodes the next frame into <paramref name="buffer"/>; false at the end of the stream.
    /// </summary>
    public bool TryGetNextFrame(byte[] buffer)
    {
        if (!ReadNextFrame())
            return false;

        Convert(buffer);
        return true;
    }

    public void Dispose()
    {
        FFmpegLoader.FreeCodec(ref _codec, ref _frame, ref _packet);
        ffmpeg.sws_freeContext(_sws);
        _sws = null;
    }

    private void Seek(TimeSpan time)
    {
        var target = _startTime + (long)(time.TotalSeconds / ffmpeg.av_q2d(_stream->time_base));
        FFmpegException.Check(ffmpeg.av_seek_frame(_format, _stream->index, target, ffmpeg.AVSEEK_FLAG_BACKWARD), $"seek to {time}");
        ffmpeg.avcodec_flush_buffers(_codec);
        _hasFrame = false;
    }

    private bool ReadNextFrame()
    {
        while (true)
        {
            var result = ffmpeg.avcodec_receive_frame(_codec, _frame);
            if (result == 0)
            {
                var timestamp = _frame->best_effort_timestamp != ffmpeg.AV_NOPTS_VALUE ? _frame->best_effort_timestamp : _frame->pts;
                Position = ToTimeSpan(timestamp - _startTime);
                _hasFrame = true;
                return true;
            }

            _hasFrame = false;
            if (result == ffmpeg.AVERROR_EOF)
                return false;
            if (result != ffmpeg.AVERROR(ffmpeg.EAGAIN))
                FFmpegException.Check(result, "decode video frame");

            result = ffmpeg.av_read_frame(_format, _packet);
            if (result == ffmpeg.AVERROR_EOF)
            {
                // An empty packet drains the frames the decoder still holds.
                FFmpegException.Check(ffmpeg.avcodec_send_packet(_codec, null), "drain video decoder");
                continue;
            }

            FFmpegException.Check(result, "read video packet");
            if (_packet->stream_index == _stream->index)
                result = ffmpeg.avcodec_send_packet(_codec, _packet);
            ffmpeg.av_packet_unref(_packet);
            FFmpegException.Check(result, "decode video packet");
        }
    }

    private void Convert(byte[] buffer)
    {
        var width = _frame->width;
        var height = _frame->height;
        var stride = ffmpeg.av_image_get_linesize(_pixelFormat, width, 0);
        if (buffer.Length < stride * height)
            throw new ArgumentException($"The buffer holds {buffer.Length} bytes, a {width}x{height} frame needs {stride * height}.", nameof(buffer));

        _sws = ffmpeg.sws_getCachedContext(_sws, width, height, (AVPixelFormat)_frame->format,
            width, height, _pixelFormat, ffmpeg.SWS_BILINEAR, null, null, null);
        fixed (byte* pixels = buffer)
        {
            ffmpeg.sws_scale(_sws, _frame->data.ToArray(), _frame->linesize.ToArray(), 0, height,
                new[] { pixels }, new[] { stride });
        }
    }

    private TimeSpan ToTimeSpan(long timestamp) =>
        TimeSpan.FromTicks((long)Math.Round(timestamp * ffmpeg.av_q2d(_stream->time_base) * TimeSpan.TicksPerSecond));
}
