/*
 * Supplies silence: each reader it creates returns a frame of zeroed samples sized by the audio
 * settings, whatever the timestamp.
 */
using ValtaTo.Core.Configuration;

namespace ValtaTo.Core.Resources;

/// <summary>
/// Resource which produces a silence
/// </summary>
public class SilentAudioResource : AudioResource
{   
    private readonly AudioSettings _audioSettings;

    public SilentAudioResource(string id, AudioSettings audioSettings) : base(id)
    {
        _audioSettings = audioSettings;
    }

    public override IAudioReader CreateReader() => new SilentAudioReader(_audioSettings);

    public override void Dispose()
    {
    }

    private sealed class SilentAudioReader : IAudioReader
    {
        private readonly AudioSettings _audioSettings;

        public SilentAudioReader(AudioSettings audioSettings)
        {
            _audioSettings = audioSettings;
        }

        /// <summary>
        /// Fresh zeroed arrays every call, e.g. 2 channels and 1024 samples per frame give two
        /// 1024-float arrays; AudioProcessor's mixing of 0 with 0.5 yields 0.5, so silence leaves
        /// other samples' values unchanged.
        /// </summary>
        public AudioFrame Read(TimeSpan timestamp)
        {
            var channels = new float[_audioSettings.Channels][];
            for (var i = 0; i < channels.Length; i++)
            {
                channels[i] = new float[_audioSettings.SamplesPerFrame];
            }

            return new AudioFrame(channels);
        }
        

        public void Dispose()
        {
            
        }
    }
}
