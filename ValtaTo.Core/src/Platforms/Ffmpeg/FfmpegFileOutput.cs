/*
 * Encodes rendered video frames as H.264 and audio frames as AAC into one container file through
 * FFMediaToolkit. Audio frames are conformed to the configured channel count, and uninitialized
 * ones are replaced by a preallocated silent frame. Dispose closes the file.
 */
using System;
using System.IO;
using FFMediaToolkit.Audio;
using FFMediaToolkit.Encoding;
using FFMediaToolkit.Graphics;
using ValtaTo.Core.Configuration;
using ValtaTo.Core.Output;
using ValtaTo.Core.Resources;
using FFmpeg.AutoGen;
using SkiaSharp;

namespace ValtaTo.Core.Platforms.Ffmpeg
{
    public class FfmpegFileOutput : ProcessingOutput
    {
        private MediaOutput _outputFile;
        private AudioSettings _audioSettings;
        private VideoSettings _videoSettings;
        private float[][] _silence;

        public FfmpegFileOutput(string outputPath, VideoSettings videoSettings, AudioSettings audioSettings)
        {
            _audioSettings = audioSettings;
            _videoSettings = videoSettings;

            var videoEncoderSettings = new VideoEncoderSettings(videoSettings.Width, videoSettings.Height, videoSettings.Fps, VideoCodec.H264)
            {
                EncoderPreset = EncoderPreset.Fast
            };
            // SingleP is planar 32-bit float, matching the per-channel float arrays handed to
            // AddFrame.
            var audioEncoderSettings = new AudioEncoderSettings(audioSettings.SampleRate, audioSettings.Channels, AudioCodec.AAC)
            {
                SampleFormat = SampleFormat.SingleP,
                Bitrate = audioSettings.Bitrate,
                SamplesPerFrame = audioSettings.SamplesPerFrame
            };
            _outputFile = MediaBuilder.CreateContainer(outputPath)
                .WithVideo(videoEncoderSettings)
                .WithAudio(audioEncoderSettings)
                .Create();
            _silence = GenerateSilence(audioSettings);
        }

        public override void OnAudioFrame(AudioFrame frame, TimeSpan timestamp)
        {
            // An uninitialized frame, such as the default the reader returns at end of stream,
            // still writes a frame of silence.
            if (!frame.Initialized)
            {
                _outputFile.Audio.AddFrame(_silence);     
                return;
            }
            
            var samples = frame.GetSamples();
            // Extra channels are dropped, and missing ones are copied from the last channel
            // present.
            if (samples.Length > _audioSettings.Channels)
            {
                samples = RemoveUnusedAudioChannels(samples);
            }
            else if (samples.Length < _audioSettings.Channels)
            {
                samples = AddMissingAudioChannels(samples);
            }
                
            _outputFile.Audio.AddFrame(samples);            
        }

        public override void OnVideoFrame(SKImage image, TimeSpan timestamp)
        {
            var pmap = image.PeekPixels();
            try
            {
                // The span refers to the image's own pixels, declared to the encoder as Rgba32, so
                // the image must stay alive until AddFrame returns.
                _outputFile.Video.AddFrame(
                    new ImageData(pmap.GetPixelSpan<byte>(), 
                        ImagePixelFormat.Rgba32, 
                        image.Width, image.Height), timestamp); 
            }
            finally
            {
                // A failure reaches the caller; the pixel map is released either way.
                pmap?.Dispose();
            }
        }

        public override void Dispose() => _outputFile.Dispose();

        /// <summary>
        /// Keeps the first channels up to the configured count and shares their arrays: six
        /// channels into stereo keeps channels 0 and 1.
        /// </summary>
        private float[][] RemoveUnusedAudioChannels(float[][] samples)
        {
            var newSamples = new float[_audioSettings.Channels][];
            for (var i = 0; i < newSamples.Length; i++)
            {
                newSamples[i] = samples[i];
            }

            return newSamples;
        }
        
        /// <summary>
        /// Fills the extra slots with the last input channel and shares the arrays: mono into
        /// stereo uses channel 0 twice, and 2 into 4 channels repeats channel 1 in slots 2 and 3.
        /// </summary>
        private float[][] AddMissingAudioChannels(float[][] samples)
        {
            var newSamples = new float[_audioSettings.Channels][];
            int lastAvailableChannel = 0;
            for (var i = 0; i < newSamples.Length; i++)
            {
                if (i < samples.Length)
                {
                    newSamples[i] = samples[i];
                    lastAvailableChannel = i;
                }
                else
                {
                    newSamples[i] = samples[lastAvailableChannel];
                }
            }

            return newSamples;
        }

        /// <summary>
        /// Builds one all-zero array of SamplesPerFrame per channel, created once and reused for
        /// every silent frame.
        /// </summary>
        private static float[][] GenerateSilence(AudioSettings audioSettings)
        {
            var silence = new float[audioSettings.Channels][];
            for (var i = 0; i < audioSettings.Channels; i++)
                silence[i] = new float[audioSettings.SamplesPerFrame];

            return silence;
        }
    }
}
