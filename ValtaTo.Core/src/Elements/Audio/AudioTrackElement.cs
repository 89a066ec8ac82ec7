/*
 * Produces one audio frame per timeline step for a track taken from an audio resource, opening a
 * reader lazily on the first Process call. At speed 1 each call reads straight from the source
 * position implied by the samples read so far. Other speeds push source frames through one Sonic
 * per channel and pull fixed-size frames back out. Source-timed filters run on raw source frames
 * and the rest run on the output; an attached Animation can drive the volume filter.
 */
using ValtaTo.Core.Animations;
using ValtaTo.Core.Configuration;
using ValtaTo.Core.Filters;
using ValtaTo.Core.Filters.Audio;
using ValtaTo.Core.Platforms.Sonic;
using ValtaTo.Core.Resources;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValtaTo.Core.Elements.Audio
{
    public class AudioTrackElement : AudioElement, IAnimatable
    {
        const float SampleMedianRange = 1f;

        /// <summary>
        /// Offset into the source where playback begins, added to every read position.
        /// </summary>
        private TimeSpan _startFrom;
        /// <summary>
        /// Advanced by deltaTime once per call at speed 1, and once per source frame read on the
        /// adjusted-speed path.
        /// </summary>
        private TimeSpan _currentTimestamp;

        /// <summary>
        /// Source time to read up to; grows by timeline time scaled by speed each call.
        /// </summary>
        private TimeSpan _targetTimestamp;

        private float _playbackSpeed;
        private bool RequiresPlaybackSpeedAdjustments => _playbackSpeed != 1f;

        /// <summary>
        /// Source samples consumed so far. This count fixes the next read position.
        /// </summary>
        private long _sourceSamplesRead;

        /// <summary>
        /// One mono Sonic per output channel, created on the first call that needs a speed change.
        /// </summary>
        List<Sonic> _perChannelSonics;

        private IAudioReader _reader;

        public IList<AudioFilter> Filters { get; set; } = null!;
        public Animation Animation { get; set; } = null!;

        public AudioTrackElement(string layerId, string resourceId, long from, long to, long startFrom = 0, float playbackSpeed = 1.0f) : base(
            layerId,
            resourceId,
            from,
            to)
        {
            _startFrom = TimeSpan.FromMilliseconds(startFrom);
            _currentTimestamp = TimeSpan.FromMilliseconds(0);

            _playbackSpeed = playbackSpeed;
        }

        public override AudioFrame Process(Context context, TimeSpan timestamp, TimeSpan deltaTime)
        {
            if (_reader == null)
            {
                _reader = context.ResourceManager.Get<AudioResource>(ResourceId).CreateReader();
            }

            int sampleRate = context.Configuration.Audio.SampleRate;

            if (Animation != null)
            {
                // Animating before the speed check lets volume changes reach both paths.
                Animation.Animate(deltaTime);
                UpdatePropertiesAfterAnimation();
            }

            if (RequiresPlaybackSpeedAdjustments)
            {
                if (_perChannelSonics == null)
                {
                    InitializeSonics(sampleRate, context.Configuration.Audio.Channels);
                }

                return ProcessWithAdjustedPlaybackSpeed(_reader, context.Configuration.Audio, deltaTime);
            }

            TimeSpan nextTimestamp = NextSourceTimestamp(sampleRate);
            AudioFrame frame = _reader.Read(nextTimestamp);
            ApplyAudioFilters(frame, nextTimestamp, sampleRate, true);
            ApplyAudioFilters(frame, nextTimestamp, sampleRate, false);

            if (frame.Initialized)
            {
                // An uninitialized frame leaves the read position unchanged, so the next call asks
                // for the same timestamp again.
                _sourceSamplesRead += frame.NumSamples;
            }

            _currentTimestamp += deltaTime;

            return frame;
        }

        public override void Dispose()
        {
            _reader?.Dispose();
            _reader = null;
        }

        private TimeSpan NextSourceTimestamp(int sampleRate)
        {
            // Samples are converted to ticks by multiplying before dividing, which keeps
            // precision. Example: start 2000 ms, 48000 Hz and 96000 samples read give 96000 ×
            // 10,000,000 / 48000 = 20,000,000 ticks = 2 s, so the read is at 4 s.
            return _startFrom + TimeSpan.FromTicks((_sourceSamplesRead * TimeSpan.TicksPerSecond) / sampleRate);
        }

        private AudioFrame ProcessWithAdjustedPlaybackSpeed(IAudioReader reader, AudioSettings audio, TimeSpan deltaTime)
        {
            int sampleRate = audio.SampleRate;
            AudioFrame frame = default;
            // Example at deltaTime 20 ms: speed 2 raises the target by 40 ms, so the loop reads
            // two source frames on this call. Speed 0.5 raises it by 10 ms, so a read happens only
            // on every other call.
            _targetTimestamp += deltaTime * _playbackSpeed;

            // As the playback speed may not increase the number of processed samples in unison with the current timestamp,
            // it must be assured that enough samples are being processed to keep up with target timestamp.
            while (_currentTimestamp < _targetTimestamp)
            {
                TimeSpan nextTimestamp = NextSourceTimestamp(sampleRate);

                frame = reader.Read(nextTimestamp);

                if (!frame.Initialized)
                {
                    // Returning here skips the Sonic output, so samples already buffered in the
                    // Sonics are not drained on this call.
                    return frame;
                }

                ApplyAudioFilters(frame, nextTimestamp, sampleRate, true);
                WriteToSonics(frame);

                _sourceSamplesRead += frame.NumSamples;
                _currentTimestamp += deltaTime;
            }

            // Only post-speed filters run here; the output is no longer aligned with a source
            // position, so Zero is passed.
            // Sized from the settings, as a call below speed 1 may read no source frame.
            frame = ReadFromSonics(audio.Channels, audio.SamplesPerFrame);
            ApplyAudioFilters(frame, TimeSpan.Zero, sampleRate, false);

            return frame;
        }

        /// <summary>
        /// Channel i of the frame goes to Sonic i, so a frame must not carry more channels than
        /// Audio.Channels.
        /// </summary>
        private void WriteToSonics(AudioFrame frame)
        {
            for (int channelIndex = 0; channelIndex < frame.NumChannels; channelIndex++)
            {
                _perChannelSonics[channelIndex].writeFloatSpanToStream(frame.GetChannelData(channelIndex), frame.NumSamples);
            }
        }

        private AudioFrame ReadFromSonics(int numChannels, int numSamples)
        {
            for (int channelIndex = 0; channelIndex < numChannels; channelIndex++)
            {
                // Only whole frames are returned. If any channel holds fewer than numSamples, an
                // uninitialized default frame is returned and the buffered samples wait for a
                // later call.
                if (_perChannelSonics[channelIndex].samplesAvailable() < numSamples)
                {
                    return default;
                }
            }

            float[][] channels = new float[numChannels][];

            for (int channelIndex = 0; channelIndex < numChannels; channelIndex++)
            {
                Sonic stream = _perChannelSonics[channelIndex];

                float[] channelData = new float[numSamples];
                stream.readFloatFromStream(channelData, numSamples);

                channels[channelIndex] = channelData;
            }

            return new AudioFrame(channels);
        }

        private void InitializeSonics(int sampleRate, int channels)
        {
            _perChannelSonics = new List<Sonic>(channels);

            for (int channelIndex = 0; channelIndex < channels; channelIndex++)
            {
                Sonic sonic = new Sonic(sampleRate, 1);
                sonic.setSpeed(_playbackSpeed);

                _perChannelSonics.Add(sonic);
            }
        }

        private void ApplyAudioFilters(AudioFrame frame, TimeSpan sourceTimestamp, int sampleRate, bool sourceTimed)
        {
            // Filters run in list order, and none run on an uninitialized frame.
            if (Filters != null && frame.Initialized)
            {
                foreach (AudioFilter filter in Filters)
                {
                    if (filter.IsSourceTimed == sourceTimed)
                    {
                        filter.Apply(frame, sourceTimestamp, sampleRate);
                    }
                }
            }
        }

        /// <summary>
        /// Only the "volume" parameter is read. It updates the first VolumeFilter in Filters and
        /// adds one when none exists. If Filters is null, a new list is created first, and the
        /// lookup then finds the filter just created.
        /// </summary>
        public void UpdatePropertiesAfterAnimation()
        {
            if (Animation == null)
            {
                return;
            }

            if (Animation.HasParameter("volume"))
            {
                float newVolume = Animation.GetParameterValue("volume");

                if (Filters == null)
                {
                    Filters = new List<AudioFilter>
                    {
                        new VolumeFilter(newVolume)
                    };
                }

                VolumeFilter filter = (VolumeFilter)Filters.Where(filter => filter is VolumeFilter).FirstOrDefault();

                if (filter == null)
                {
                    filter = new VolumeFilter(newVolume);
                    Filters.Add(filter);
                }

                filter.Volume = newVolume;
            }
        }
    }
}
