// Stand-in for the FFMediaToolkit package: the audio stream of a file being written.
using System.Buffers;
using FFmpeg.AutoGen;

namespace FFMediaToolkit.Encoding;

/// <summary>
/// Encodes planar float samples with FFmpeg's aac encoder. Samples are queued until a whole
/// encoder frame (1024 samples for AAC) is there, so AddFrame takes any length.
/// </summary>
public sealed unsafe class AudioOutputStream
{
    private readonly AVFormatContext* _format;
    private readonly AVStream* _stream;
    private AVCodecContext* _codec;
    private AVFrame* _frame;
    private AVPacket* _packet;
    private AVAudioFifo* _fifo;
    private long _samplesEncoded;

    internal AudioOutputStream(AVFormatContext* format, AudioEncoderSettings settings)
    {
        _format = format;
        var encoder = ffmpeg.avcodec_find_encoder_by_name("aac");
        if (encoder == null)
            throw new FFmpegException("FFmpeg was built without the aac encoder.");

        _codec = ffmpeg.avcodec_alloc_context3(encoder);
        _codec->sample_rate = settings.SampleRate;
        ffmpeg.av_channel_layout_default(&_codec->ch_layout, settings.Channels);
        _codec->sample_fmt = (AVSampleFormat)settings.SampleFormat;
        _codec->bit_rate = settings.Bitrate;
        _codec->frame_size = settings.SamplesPerFrame;
        _codec->time_base = new AVRational { num = 1, den = settings.SampleRate };
        _stream = MediaOutput.AddStream(format, _codec, encoder);

        _frame = ffmpeg.av_frame_alloc();
        _frame->format = (int)_codec->sample_fmt;
        _frame->sample_rate = _codec->sample_rate;
        _frame->nb_samples = _codec->frame_size;
        FFmpegException.Check(ffmpeg.av_channel_layout_copy(&_frame->ch_layout, &_codec->ch_layout), "set channel layout");
        FFmpegException.Check(ffmpeg.av_frame_get_buffer(_frame, 0), "allocate audio frame");
        _packet = ffmpeg.av_packet_alloc();
        _fifo = ffmpeg.av_audio_fifo_alloc(_codec->sample_fmt, settings.Channels, _codec->frame_size);
    }

    /// <summary>
    /// Queues one array of samples per channel (all of the same length) and encodes every
    /// whole encoder frame that is complete.
    /// </summary>
    public void AddFrame(float[][] samples)
    {
        var pins = new MemoryHandle[samples.Length];
        var planes = stackalloc void*[samples.Length];
        try
        {
            for (var i = 0; i < samples.Length; i++)
            {
                pins[i] = samples[i].AsMemory().Pin();
                planes[i] = pins[i].Pointer;
            }

            FFmpegException.Check(ffmpeg.av_audio_fifo_write(_fifo, planes, samples[0].Length), "queue audio samples");
        }
        finally
        {
            foreach (var pin in pins)
                pin.Dispose();
        }

        while (ffmpeg.av_audio_fifo_size(_fifo) >= _codec->frame_size)
            EncodeQueued(_codec->frame_size);
    }

    /// <summary>Encodes the queued rest as a shorter last frame, then drains the encoder.</summary>
    internal void Flush()
    {
        var rest = ffmpeg.av_audio_fifo_size(_fifo);
        if (rest > 0)
            EncodeQueued(rest);
        MediaOutput.Encode(_format, _stream, _codec, _packet, null);
    }

    internal void Free()
    {
        FFmpegLoader.FreeCodec(ref _codec, ref _frame, ref _packet);
        ffmpeg.av_audio_fifo_free(_fifo);
        _fifo = null;
    }

    private void EncodeQueued(int count)
    {
        FFmpegException.Check(ffmpeg.av_frame_make_writable(_frame), "prepare audio frame");
        _frame->nb_samples = count;
        ffmpeg.av_audio_fifo_read(_fifo, (void**)&_frame->data, count);
        _frame->pts = _samplesEncoded;
        _samplesEncoded += count;
        MediaOutput.Encode(_format, _stream, _codec, _packet, _frame);
    }
}
