using FFmpeg.AutoGen;

namespace ValtaTo.Core.Platforms.Ffmpeg
{
    public sealed partial class FfmpegAudioReader
    {
        /// <summary>
        /// Resamples the decoded frame to planar float at the output rate and channel count and
        /// queues the result, leaving out the first skipInputSamples input samples.
        /// </summary>
        private unsafe void PushFrame(int skipInputSamples)
        {
            try
            {
                int inSamples = _frame->nb_samples - skipInputSamples;
                if (inSamples <= 0)
                {
                    return;
                }

                EnsureResampler();

                var format = (AVSampleFormat)_frame->format;
                int bytesPerSample = ffmpeg.av_get_bytes_per_sample(format);
                bool planar = ffmpeg.av_sample_fmt_is_planar(format) != 0;
                int inChannels = _frame->ch_layout.nb_channels;
                int planes = planar ? inChannels : 1;

                // Planar input skips per plane; packed input skips whole interleaved sample groups.
                byte** input = stackalloc byte*[planes];
                int skipBytes = skipInputSamples * bytesPerSample * (planar ? 1 : inChannels);
                for (int plane = 0; plane < planes; plane++)
                {
                    input[plane] = _frame->extended_data[plane] + skipBytes;
                }

                int capacity = ffmpeg.swr_get_out_samples(_swr, inSamples);
                EnsureResamplerOutput(capacity);

                byte** output = stackalloc byte*[_outChannels];
                for (int channel = 0; channel < _outChannels; channel++)
                {
                    output[channel] = (byte*)_swrOutput[channel];
                }

                QueueResamplerOutput(ffmpeg.swr_convert(_swr, output, capacity, input, inSamples));
            }
            finally
            {
                ffmpeg.av_frame_unref(_frame);
            }
        }

        /// <summary>
        /// Sets up the resampler for the current frame's layout, rate and format, first draining
        /// the old one when the input format changed mid-stream.
        /// </summary>
        private unsafe void EnsureResampler()
        {
            bool same;
            fixed (AVChannelLayout* inLayout = &_swrInLayout)
            {
                same = _swr != null && _swrInRate == _frame->sample_rate && _swrInFormat == _frame->format &&
                       ffmpeg.av_channel_layout_compare(inLayout, &_frame->ch_layout) == 0;
            }

            if (same)
            {
                return;
            }

            FlushResampler();
            FreeResampler();

            AVChannelLayout outLayout;
            ffmpeg.av_channel_layout_default(&outLayout, _outChannels);

            // A layout without channel order (e.g. raw PCM) is given the default one for its count.
            AVChannelLayout swrLayout;
            if (_frame->ch_layout.order == AVChannelOrder.AV_CHANNEL_ORDER_UNSPEC)
            {
                ffmpeg.av_channel_layout_default(&swrLayout, _frame->ch_layout.nb_channels);
            }
            else
            {
                Check(ffmpeg.av_channel_layout_copy(&swrLayout, &_frame->ch_layout), "copy channel layout");
            }

            SwrContext* swr = null;
            int result = ffmpeg.swr_alloc_set_opts2(&swr, &outLayout, AVSampleFormat.AV_SAMPLE_FMT_FLTP, _outRate,
                &swrLayout, (AVSampleFormat)_frame->format, _frame->sample_rate, 0, null);
            ffmpeg.av_channel_layout_uninit(&swrLayout);
            ffmpeg.av_channel_layout_uninit(&outLayout);
            Check(result, "set up resampler");

            result = ffmpeg.swr_init(swr);
            if (result < 0)
            {
                ffmpeg.swr_free(&swr);
                Check(result, "initialize resampler");
            }

            _swr = swr;
            fixed (AVChannelLayout* inLayout = &_swrInLayout)
            {
                Check(ffmpeg.av_channel_layout_copy(inLayout, &_frame->ch_layout), "copy channel layout");
            }

            _swrInRate = _frame->sample_rate;
            _swrInFormat = _frame->format;
        }
    }
}
