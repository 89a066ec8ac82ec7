/*
 * Decodes a media file's audio stream with FFmpeg into fixed-size planar frames at the configured
 * rate and channel count, addressed by timestamp. Read maps the timestamp to an output sample
 * index. When that index is not where the previous read ended, Seek restarts decoding shortly
 * before the target and trims or pads so the next sample lines up. Decoded frames then fill a
 * planar FIFO until a whole frame is ready. Native objects are opened lazily by EnsureOpen and
 * freed together by ReleaseNative.
 */
using System;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using FFMediaToolkit;
using ValtaTo.Core.Configuration;
using ValtaTo.Core.Logger;
using ValtaTo.Core.Resources;

namespace ValtaTo.Core.Platforms.Ffmpeg
{
    public sealed partial class FfmpegAudioReader : IAudioReader, IDisposable
    {
        /// <summary>
        /// Seek starts decoding at least this long before the requested time; Open raises it when
        /// the stream declares a longer codec seek preroll.
        /// </summary>
        private static readonly TimeSpan MinSeekPreroll = TimeSpan.FromMilliseconds(100);
        /// <summary>
        /// Seek drops frames whose output ends before the target minus this margin, and trims the
        /// first frame it keeps to the target.
        /// </summary>
        private static readonly TimeSpan ResamplerWarmup = TimeSpan.FromMilliseconds(20);
        /// <summary>
        /// A request within this many samples of the expected next sample counts as sequential, so
        /// timestamp rounding doesn't force a seek: with _nextSample at 3072, a request for 3074
        /// continues and 3075 seeks.
        /// </summary>
        private const long MaxSequentialDriftSamples = 2;
        private const int MaxConsecutiveDecodeErrors = 50;

        private readonly string _path;
        private readonly int _outRate;
        private readonly int _outChannels;
        private readonly int _samplesPerFrame;
        private readonly PlanarSampleFifo _fifo;

        private unsafe AVFormatContext* _format;
        private unsafe AVCodec* _codec;
        private unsafe AVCodecContext* _decoder;
        private unsafe AVPacket* _packet;
        private unsafe AVFrame* _frame;
        private AVRational _timeBase;
        /// <summary>
        /// Container start time in the stream's time base, subtracted from frame timestamps and
        /// added back when seeking. Open sets it only when there is no real video stream, so
        /// otherwise the audio keeps its offset from the container start.
        /// </summary>
        private long _originTs;
        private int _streamIndex = -1;
        private bool _hasAudio;
        private TimeSpan _seekPreroll = MinSeekPreroll;

        private unsafe SwrContext* _swr;
        private AVChannelLayout _swrInLayout;
        private int _swrInRate;
        private int _swrInFormat = -1;
        private IntPtr[] _swrOutput = Array.Empty<IntPtr>();
        private int _swrOutputCapacity;

        private long _pendingSilence;
        /// <summary>
        /// Output sample index the next sequential Read expects; -1 makes the next Read seek.
        /// </summary>
        private long _nextSample = -1;
        private bool _inputEnded;
        private bool _endOfStream;
        private bool _loggedNonFiniteSamples;
        private bool _disposed;

        public FfmpegAudioReader(string path, AudioSettings settings)
        {
            _path = path;
            _outRate = settings.SampleRate;
            _outChannels = settings.Channels;
            _samplesPerFrame = settings.SamplesPerFrame;
            _fifo = new PlanarSampleFifo(_outChannels, _samplesPerFrame * 4);
        }

        public AudioFrame Read(TimeSpan timestamp)
        {
            EnsureOpen();

            if (!_hasAudio)
            {
                throw new Exception("Can't read audio from " + _path + ": the file has no audio stream.");
            }

            long wanted = (long)Math.Round(timestamp.TotalSeconds * _outRate);
            // The first Read, or any jump past the drift limit, seeks; sequential reads continue
            // from the FIFO.
            if (_nextSample < 0 || Math.Abs(wanted - _nextSample) > MaxSequentialDriftSamples)
            {
                _nextSample = wanted;
                Seek(timestamp);
            }

            // Silence owed by a seek fills the front of the frame: with 300 pending and 1024 per
            // frame, 300 zeros precede 724 decoded samples, while 2000 pending makes the whole
            // frame silent.
            int leadingPending = (int)Math.Min(_pendingSilence, _samplesPerFrame);
            int copyable = _samplesPerFrame - leadingPending;

            while (_fifo.Count < copyable && !_endOfStream)
            {
                DecodeNextFrame();
            }

            // With no owed silence and nothing decoded, the stream is over and the default frame
            // is returned.
            if (leadingPending == 0 && _fifo.Count == 0)
            {
                return default;
            }

            _pendingSilence -= leadingPending;
            _nextSample += _samplesPerFrame;

            return new AudioFrame(_fifo.Read(_samplesPerFrame, leadingPending));
        }

        /// <summary>
        /// Opens a reader and decodes the first frame as a test. No audio stream gives NoAudio, and
        /// an empty first frame or any exception gives Unsupported. Success hands the open reader
        /// back; in every other case the finally block disposes it.
        /// </summary>
        public static unsafe AudioProbeResult Probe(string path, AudioSettings settings,
            out FfmpegAudioReader openedReader)
        {
            openedReader = null;
            var reader = new FfmpegAudioReader(path, settings);
            try
            {
                reader.EnsureOpen();
                if (!reader._hasAudio)
                {
                    return AudioProbeResult.NoAudio;
                }

                var firstFrame = reader.Read(TimeSpan.Zero);
                if (!firstFrame.Initialized)
                {
                    return AudioProbeResult.Unsupported;
                }

                // Resetting this makes the caller's first Read seek, whatever timestamp it asks
                // for, instead of continuing after the probed frame.
                reader._nextSample = -1;
                openedReader = reader;
                return AudioProbeResult.Streamable;
            }
            catch (Exception e)
            {
                Log.Debug("Audio probe of " + path + " failed: " + e.Message);
                return AudioProbeResult.Unsupported;
            }
            finally
            {
                if (openedReader == null)
                {
                    reader.Dispose();
                }
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            ReleaseNative();
        }

        /// <summary>
        /// Frees the resampler and its buffers, then the frame, packet, decoder and format context,
        /// and resets the stream state, so a reader that is not disposed opens the file again on
        /// the next EnsureOpen. FFmpeg's free calls take the address of a pointer, hence the local
        /// copies.
        /// </summary>
        private unsafe void ReleaseNative()
        {
            FreeResampler();

            for (int channel = 0; channel < _swrOutput.Length; channel++)
            {
                Marshal.FreeHGlobal(_swrOutput[channel]);
            }

            _swrOutput = Array.Empty<IntPtr>();

            if (_frame != null)
            {
                var frame = _frame;
                ffmpeg.av_frame_free(&frame);
                _frame = null;
            }

            if (_packet != null)
            {
                var packet = _packet;
                ffmpeg.av_packet_free(&packet);
                _packet = null;
            }

            FreeDecoder();
            _codec = null;

            if (_format != null)
            {
                var format = _format;
                ffmpeg.avformat_close_input(&format);
                _format = null;
            }

            _hasAudio = false;
            _streamIndex = -1;
            _originTs = 0;
            _seekPreroll = MinSeekPreroll;
            _nextSample = -1;
            _pendingSilence = 0;
            _fifo.Clear();
        }

        private unsafe void EnsureOpen()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(FfmpegAudioReader));
            }

            // A non-null context means Open already ran, even for a file without audio, which
            // stays open with _hasAudio false.
            if (_format != null)
            {
                return;
            }

            try
            {
                Open();
            }
            catch
            {
                ReleaseNative();
                throw;
            }
        }

        private unsafe void Open()
        {
            FFmpegLoader.LoadFFmpeg();

            AVFormatContext* format = null;
            Check(ffmpeg.avformat_open_input(&format, _path, null, null), "open file");
            _format = format;

            Check(ffmpeg.avformat_find_stream_info(_format, null), "read stream info");

            AVCodec* codec = null;
            int index = ffmpeg.av_find_best_stream(_format, AVMediaType.AVMEDIA_TYPE_AUDIO, -1, -1, &codec, 0);
            // A missing audio stream is not an error: the file stays open with _hasAudio false,
            // which Read reports and Probe maps to NoAudio.
            if (index == ffmpeg.AVERROR_STREAM_NOT_FOUND)
            {
                return;
            }

            Check(index, "find audio stream");

            if (codec == null)
            {
                throw new Exception("No decoder for the audio in " + _path);
            }

            _streamIndex = index;

            // Detects video that is not an attached picture, and marks every other stream as
            // discarded so the demuxer drops its packets.
            bool hasRealVideo = false;
            for (uint i = 0; i < _format->nb_streams; i++)
            {
                var candidate = _format->streams[i];
                if (candidate->codecpar->codec_type == AVMediaType.AVMEDIA_TYPE_VIDEO &&
                    (candidate->disposition & ffmpeg.AV_DISPOSITION_ATTACHED_PIC) == 0)
                {
                    hasRealVideo = true;
                }

                if (i != _streamIndex)
                {
                    candidate->discard = AVDiscard.AVDISCARD_ALL;
                }
            }

            var stream = _format->streams[_streamIndex];
            _timeBase = stream->time_base;

            // Example: a start time of 500000 AV_TIME_BASE units (0.5 s) with a 1/48000 time base
            // gives an origin of 24000.
            if (!hasRealVideo && _format->start_time != ffmpeg.AV_NOPTS_VALUE)
            {
                _originTs = ffmpeg.av_rescale_q(_format->start_time, new AVRational {num = 1, den = ffmpeg.AV_TIME_BASE},
                    _timeBase);
            }

            _codec = codec;
            OpenDecoder();

            int sampleRate = stream->codecpar->sample_rate;
            // seek_preroll counts samples: 6000 at 48000 Hz is 125 ms and replaces the 100 ms
            // minimum, while 3840 (80 ms) leaves the minimum in place.
            if (stream->codecpar->seek_preroll > 0 && sampleRate > 0)
            {
                var preroll = TimeSpan.FromSeconds((double)stream->codecpar->seek_preroll / sampleRate);
                if (preroll > _seekPreroll)
                {
                    _seekPreroll = preroll;
                }
            }

            _packet = ffmpeg.av_packet_alloc();
            _frame = ffmpeg.av_frame_alloc();

            if (_packet == null || _frame == null)
            {
                throw new Exception("Can't allocate audio decoding buffers");
            }

            _hasAudio = true;
        }

        /// <summary>
        /// Creates and opens a decoder from the stream's codec parameters; Seek calls it after
        /// FreeDecoder so that nothing buffered before the seek survives. Setting pkt_timebase
        /// makes frame timestamps come out in the stream time base that FrameTimestamp expects.
        /// </summary>
        private unsafe void OpenDecoder()
        {
            var stream = _format->streams[_streamIndex];
            _decoder = ffmpeg.avcodec_alloc_context3(_codec);
            if (_decoder == null)
            {
                throw new Exception("Can't allocate audio decoder");
            }

            Check(ffmpeg.avcodec_parameters_to_context(_decoder, stream->codecpar), "configure decoder");
            _decoder->pkt_timebase = stream->time_base;
            Check(ffmpeg.avcodec_open2(_decoder, _codec, null), "open decoder");
        }

        private void FreeDecoder()
        {
            unsafe
            {
                if (_decoder == null)
                {
                    return;
                }

                var decoder = _decoder;
                ffmpeg.avcodec_free_context(&decoder);
                _decoder = null;
            }
        }

        private unsafe void Seek(TimeSpan timestamp)
        {
            _fifo.Clear();
            FreeResampler();
            _pendingSilence = 0;
            _endOfStream = false;
            _inputEnded = false;

            // Starting early gives the decoder preroll to settle. Near the start the target may be
            // negative, which the long.MinValue lower bound allows.
            TimeSpan seekTo = timestamp - _seekPreroll;
            long target = ToStreamTimestamp(seekTo);

            // First seeks to a point at or before the target, then to any point after it; if both
            // fail, decoding continues from the current position.
            int seekResult = ffmpeg.avformat_seek_file(_format, _streamIndex, long.MinValue, target, target, 0);
            if (seekResult < 0)
            {
                seekResult = ffmpeg.avformat_seek_file(_format, _streamIndex, long.MinValue, target, long.MaxValue, 0);
            }

            if (seekResult < 0)
            {
                Log.Debug($"Audio seek to {seekTo} in {_path} failed: {ErrorText(seekResult)}; " +
                          "decoding from the current position");
            }

            FreeDecoder();
            OpenDecoder();

            long wantedStart = (long)Math.Round(timestamp.TotalSeconds * _outRate);
            long warmupStart = (long)Math.Round((timestamp - ResamplerWarmup).TotalSeconds * _outRate);

            long outStart;
            int skip;
            // Drops frames that can't be aligned or that end by warmupStart; at end of stream Seek
            // returns with nothing queued.
            while (true)
            {
                if (!ReceiveFrame())
                {
                    _endOfStream = true;
                    return;
                }

                if (TryAlignFrame(out outStart, out skip))
                {
                    int rateNow = Math.Max(1, _frame->sample_rate);
                    // Frame end in output samples: 1152 input samples at 44100 Hz span 1253
                    // samples at 48000 Hz.
                    if (outStart + (long)(_frame->nb_samples - skip) * _outRate / rateNow > warmupStart)
                    {
                        break;
                    }
                }

                ffmpeg.av_frame_unref(_frame);
            }

            // A positive value means the frame starts early, so that many samples are discarded; a
            // negative value means it starts late, so silence is owed. With a target of 96000,
            // outStart 95500 discards 500 and outStart 96200 owes 200.
            long toSkip = wantedStart - outStart;
            if (toSkip < 0)
            {
                _pendingSilence = -toSkip;
            }

            PushFrame(skip);

            while (toSkip > 0)
            {
                if (_fifo.Count == 0)
                {
                    if (_endOfStream)
                    {
                        break;
                    }

                    DecodeNextFrame();
                    continue;
                }

                int discard = (int)Math.Min(toSkip, _fifo.Count);
                _fifo.Discard(discard);
                toSkip -= discard;
            }
        }

        /// <summary>
        /// Queues one more decoded frame; once the decoder is exhausted it marks end of stream and
        /// drains the resampler into the FIFO.
        /// </summary>
        private void DecodeNextFrame()
        {
            if (ReceiveFrame())
            {
                PushFrame(0);
                return;
            }

            _endOfStream = true;
            FlushResampler();
        }

        /// <summary>
        /// Returns true with the next decoded frame in _frame, or false when none will come. When
        /// the decoder wants input, it reads packets of the chosen stream. When reading stops, a
        /// null packet drains the decoder's buffered frames before EOF. Errors from receive and
        /// send share one count per call, and a success doesn't reset it.
        /// </summary>
        private unsafe bool ReceiveFrame()
        {
            int consecutiveErrors = 0;

            while (true)
            {
                int result = ffmpeg.avcodec_receive_frame(_decoder, _frame);
                if (result == 0)
                {
                    return true;
                }

                if (result == ffmpeg.AVERROR_EOF)
                {
                    return false;
                }

                if (result != ffmpeg.AVERROR(ffmpeg.EAGAIN))
                {
                    if (++consecutiveErrors > MaxConsecutiveDecodeErrors)
                    {
                        return GiveUp(result);
                    }

                    continue;
                }

                // EAGAIN after the input has ended means nothing more can be supplied.
                if (_inputEnded)
                {
                    return false;
                }

                result = ffmpeg.av_read_frame(_format, _packet);
                if (result < 0)
                {
                    if (result != ffmpeg.AVERROR_EOF)
                    {
                        Log.Debug("Reading audio from " + _path + " stopped: " + ErrorText(result));
                    }

                    _inputEnded = true;
                    ffmpeg.avcodec_send_packet(_decoder, null);
                    continue;
                }

                if (_packet->stream_index != _streamIndex)
                {
                    ffmpeg.av_packet_unref(_packet);
                    continue;
                }

                result = ffmpeg.avcodec_send_packet(_decoder, _packet);
                ffmpeg.av_packet_unref(_packet);

                if (result < 0 && result != ffmpeg.AVERROR(ffmpeg.EAGAIN) && ++consecutiveErrors > MaxConsecutiveDecodeErrors)
                {
                    return GiveUp(result);
                }
            }
        }

        private bool GiveUp(int error)
        {
            Log.Debug($"Too many audio decoding errors in {_path} ({ErrorText(error)}), treating as end of stream");
            _inputEnded = true;
            return false;
        }

        /// <summary>
        /// Maps the frame start to an output sample index. Without a timestamp or rate it continues
        /// from _nextSample, and equal rates or a ratio too coarse to align on simply rescale the
        /// timestamp. Otherwise it finds the first input sample that lies exactly on an output
        /// sample and counts the input samples before it.
        /// </summary>
        private unsafe bool TryAlignFrame(out long outStart, out int skipInput)
        {
            int inRate = _frame->sample_rate;
            long pts = FrameTimestamp(_frame);

            skipInput = 0;

            if (pts == ffmpeg.AV_NOPTS_VALUE || inRate <= 0)
            {
                outStart = _nextSample < 0 ? 0 : _nextSample;
                return true;
            }

            if (inRate == _outRate)
            {
                outStart = ffmpeg.av_rescale_q(pts, _timeBase, new AVRational {num = 1, den = _outRate});
                return true;
            }

            // 44100 to 48000 has a gcd of 300, so every 147 input samples match exactly 160 output
            // samples.
            long divisor = Gcd(inRate, _outRate);
            long inPerOut = inRate / divisor;
            long outPerIn = _outRate / divisor;

            long inStart = ffmpeg.av_rescale_q(pts, _timeBase, new AVRational {num = 1, den = inRate});

            // A grid spacing longer than a quarter second of input, as with 44100 to 48001 (44100
            // samples), skips alignment.
            if (inPerOut > inRate / 4)
            {
                outStart = ffmpeg.av_rescale_q(pts, _timeBase, new AVRational {num = 1, den = _outRate});
                return true;
            }

            // The first output sample at or above the frame start is the first wholly included.
            long firstOutIn = FloorDiv(inStart + inPerOut - 1, inPerOut) * inPerOut;
            // Example: inStart 1000 rounds up to 1029, so 29 input samples are skipped and
            // outStart is 7 × 160 = 1120; both positions are 23.33 ms.
            long skip = firstOutIn - inStart;

            if (skip >= _frame->nb_samples)
            {
                outStart = 0;
                return false;
            }

            skipInput = (int)skip;
            outStart = firstOutIn / inPerOut * outPerIn;
            return true;
        }

        /// <summary>
        /// Prefers best_effort_timestamp over pts and shifts a known value by the origin;
        /// AV_NOPTS_VALUE passes through unchanged.
        /// </summary>
        private unsafe long FrameTimestamp(AVFrame* frame)
        {
            long pts = frame->best_effort_timestamp;
            if (pts == ffmpeg.AV_NOPTS_VALUE)
            {
                pts = frame->pts;
            }

            return pts == ffmpeg.AV_NOPTS_VALUE ? pts : pts - _originTs;
        }

        /// <summary>
        /// Ticks / 10 gives microseconds, the AV_TIME_BASE unit: 1.5 s becomes 1500000, then 72000
        /// in a 1/48000 time base, plus the origin.
        /// </summary>
        private long ToStreamTimestamp(TimeSpan time)
        {
            return ffmpeg.av_rescale_q(time.Ticks / 10,
                new AVRational {num = 1, den = ffmpeg.AV_TIME_BASE}, _timeBase) + _originTs;
        }

        private static long Gcd(long a, long b)
        {
            while (b != 0)
            {
                long t = b;
                b = a % b;
                a = t;
            }

            return a;
        }

        /// <summary>
        /// C# division truncates toward zero, so an inexact quotient with mixed signs is lowered by
        /// one: -7 / 2 gives -4. This matters because inStart can be negative after the origin is
        /// subtracted.
        /// </summary>
        private static long FloorDiv(long a, long b)
        {
            long quotient = a / b;
            return a % b == 0 || (a < 0) == (b < 0) ? quotient : quotient - 1;
        }

        private unsafe void FlushResampler()
        {
            if (_swr == null)
            {
                return;
            }

            int available = ffmpeg.swr_get_out_samples(_swr, 0);
            if (available <= 0)
            {
                return;
            }

            EnsureResamplerOutput(available);

            byte** pointers = stackalloc byte*[_outChannels];
            for (int channel = 0; channel < _outChannels; channel++)
            {
                pointers[channel] = (byte*)_swrOutput[channel];
            }

            QueueResamplerOutput(ffmpeg.swr_convert(_swr, pointers, available, null, 0));
        }

        /// <summary>
        /// Copies converted samples into the FIFO after zeroing non-finite ones; a conversion error
        /// is logged and its output dropped. The FIFO is reserved before any write span is taken
        /// and committed once, after all channels are copied.
        /// </summary>
        private unsafe void QueueResamplerOutput(int converted)
        {
            if (converted < 0)
            {
                Log.Debug("Audio resampling failed for " + _path + ": " + ErrorText(converted));
                return;
            }

            if (converted == 0)
            {
                return;
            }

            ReplaceNonFiniteSamples(converted);

            _fifo.Reserve(converted);
            for (int channel = 0; channel < _outChannels; channel++)
            {
                new ReadOnlySpan<float>((void*)_swrOutput[channel], converted)
                    .CopyTo(_fifo.GetWriteSpan(channel, converted));
            }

            _fifo.CommitWrite(converted);
        }

        /// <summary>
        /// Only the first occurrence per reader is logged.
        /// </summary>
        private unsafe void ReplaceNonFiniteSamples(int count)
        {
            bool found = false;

            for (int channel = 0; channel < _outChannels; channel++)
            {
                var samples = new Span<float>((void*)_swrOutput[channel], count);
                for (int i = 0; i < samples.Length; i++)
                {
                    if (!float.IsFinite(samples[i]))
                    {
                        samples[i] = 0;
                        found = true;
                    }
                }
            }

            if (found && !_loggedNonFiniteSamples)
            {
                Log.Debug("Decoded audio from " + _path + " contained NaN or infinite samples; they were silenced");
                _loggedNonFiniteSamples = true;
            }
        }

        /// <summary>
        /// Frees the resampler and clears its recorded input layout, rate and format, so the next
        /// resampler is configured afresh.
        /// </summary>
        private unsafe void FreeResampler()
        {
            if (_swr != null)
            {
                var swr = _swr;
                ffmpeg.swr_free(&swr);
                _swr = null;
            }

            fixed (AVChannelLayout* layout = &_swrInLayout)
            {
                ffmpeg.av_channel_layout_uninit(layout);
            }

            _swrInRate = 0;
            _swrInFormat = -1;
        }

        /// <summary>
        /// Reallocates when a request exceeds the capacity or the buffer count differs from the
        /// channel count, and keeps no old contents. With 1024 samples per frame, a request for
        /// 1500 allocates 2048 and one for 3000 allocates 3000.
        /// </summary>
        private void EnsureResamplerOutput(int samples)
        {
            if (samples <= _swrOutputCapacity && _swrOutput.Length == _outChannels)
            {
                return;
            }

            for (int channel = 0; channel < _swrOutput.Length; channel++)
            {
                Marshal.FreeHGlobal(_swrOutput[channel]);
            }

            _swrOutputCapacity = Math.Max(samples, _samplesPerFrame * 2);
            _swrOutput = new IntPtr[_outChannels];
            for (int channel = 0; channel < _outChannels; channel++)
            {
                _swrOutput[channel] = Marshal.AllocHGlobal(_swrOutputCapacity * sizeof(float));
            }
        }

        private void Check(int result, string action)
        {
            if (result < 0)
            {
                throw new Exception($"Can't {action} for audio in {_path}: {ErrorText(result)}");
            }
        }

        private static unsafe string ErrorText(int error)
        {
            byte* buffer = stackalloc byte[256];
            ffmpeg.av_strerror(error, buffer, 256);
            return Marshal.PtrToStringAnsi((IntPtr)buffer) ?? $"error {error}";
        }
    }
}
