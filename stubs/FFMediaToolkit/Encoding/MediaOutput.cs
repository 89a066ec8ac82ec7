// Stand-in for the FFMediaToolkit package: a media file being written.
using FFmpeg.AutoGen;

namespace FFMediaToolkit.Encoding;

/// <summary>
/// A file being encoded; <see cref="Dispose"/> drains the encoders and finishes it.
/// </summary>
public sealed unsafe class MediaOutput : IDisposable
{
    private AVFormatContext* _format;

    internal MediaOutput(string path, VideoEncoderSettings video, AudioEncoderSettings audio)
    {
        FFmpegLoader.LoadFFmpeg();

        AVFormatContext* format = null;
        FFmpegException.Check(ffmpeg.avformat_alloc_output_context2(&format, null, null, path), $"create container '{path}'");
        _format = format;
        if (video != null)
            Video = new VideoOutputStream(format, video);
        if (audio != null)
            Audio = new AudioOutputStream(format, audio);

        FFmpegException.Check(ffmpeg.avio_open(&format->pb, path, ffmpeg.AVIO_FLAG_WRITE), $"open '{path}' for writing");
        FFmpegException.Check(ffmpeg.avformat_write_header(format, null), "write container header");
    }

    /// <summary>The video stream, or null when none was added.</summary>
    public VideoOutputStream Video { get; }

    /// <summary>The audio stream, or null when none was added.</summary>
    public AudioOutputStream Audio { get; }

    public void Dispose()
    {
        if (_format == null)
            return;

        Video?.Flush();
        Audio?.Flush();
        FFmpegException.Check(ffmpeg.av_write_trailer(_format), "write container trailer");
        Video?.Free();
        Audio?.Free();
        ffmpeg.avio_closep(&_format->pb);
        ffmpeg.avformat_free_context(_format);
        _format = null;
    }

    /// <summary>
    /// Opens <paramref name="codec"/> and copies its parameters to a new stream of the file.
    /// </summary>
    internal static AVStream* AddStream(AVFormatContext* format, AVCodecContext* codec, AVCodec* encoder)
    {
        // MP4 keeps the codec headers once in the stream description, not in every key frame.
        if ((format->oformat->flags & ffmpeg.AVFMT_GLOBALHEADER) != 0)
            codec->flags |= ffmpeg.AV_CODEC_FLAG_GLOBAL_HEADER;

        FFmpegException.Check(ffmpeg.avcodec_open2(codec, encoder, null), $"open encoder {ffmpeg.avcodec_get_name(encoder->id)}");
        var stream = ffmpeg.avformat_new_stream(format, null);
        FFmpegException.Check(ffmpeg.avcodec_parameters_from_context(stream->codecpar, codec), "copy encoder parameters");
        stream->time_base = codec->time_base;
        return stream;
    }

    /// <summary>
    /// Sends <paramref name="frame"/> (null drains the encoder) and writes every packet the
    /// encoder gives back.
    /// </summary>
    internal static void Encode(AVFormatContext* format, AVStream* stream, AVCodecContext* codec, AVPacket* packet, AVFrame* frame)
    {
        FFmpegException.Check(ffmpeg.avcodec_send_frame(codec, frame), "encode frame");
        while (true)
        {
            var result = ffmpeg.avcodec_receive_packet(codec, packet);
            if (result == ffmpeg.AVERROR(ffmpeg.EAGAIN) || result == ffmpeg.AVERROR_EOF)
                return;

            FFmpegException.Check(result, "encode frame");
            ffmpeg.av_packet_rescale_ts(packet, codec->time_base, stream->time_base);
            packet->stream_index = stream->index;
            FFmpegException.Check(ffmpeg.av_interleaved_write_frame(format, packet), "write packet");
        }
    }
}
