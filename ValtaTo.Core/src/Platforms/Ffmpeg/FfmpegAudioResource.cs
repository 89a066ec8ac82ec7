/*
 * Represents a file's audio as a resource that hands out FFmpeg readers. A reader already opened
 * by probing goes to the first CreateReader call, and later calls open new readers. Dispose frees
 * only a probed reader that was never handed out.
 */
using ValtaTo.Core.Configuration;
using ValtaTo.Core.Resources;

namespace ValtaTo.Core.Platforms.Ffmpeg
{
    public class FfmpegAudioResource : AudioResource
    {
        private readonly string _path;
        private readonly AudioSettings _audioSettings;
        private FfmpegAudioReader _probedReader;

        public FfmpegAudioResource(string id, string path, AudioSettings audioSettings, FfmpegAudioReader probedReader = null)
            : base(id)
        {
            _path = path;
            _audioSettings = audioSettings;
            _probedReader = probedReader;
        }

        public override IAudioReader CreateReader()
        {
            if (_probedReader != null)
            {
                var reader = _probedReader;
                // The field is cleared so the probed reader goes out only once and is then owned
                // by the caller.
                _probedReader = null;
                return reader;
            }

            return new FfmpegAudioReader(_path, _audioSettings);
        }

        public override void Dispose()
        {
            _probedReader?.Dispose();
            _probedReader = null;
        }

        public static AudioProbeResult Probe(string path, AudioSettings audioSettings, out FfmpegAudioReader reader)
        {
            return FfmpegAudioReader.Probe(path, audioSettings, out reader);
        }
    }
}
