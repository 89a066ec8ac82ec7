/*
 * Holds the audio output format as a plain value type. The constructor sets Channels to 2, though
 * the public field can be overwritten afterwards.
 */
namespace ValtaTo.Core.Configuration
{
    public struct AudioSettings
    {
        public int SampleRate;
        public int SamplesPerFrame;
        public int Bitrate;
        public int Channels;

        public AudioSettings(int sampleRate, int samplesPerFrame, int bitrate)
        {
            SampleRate = sampleRate;
            SamplesPerFrame = samplesPerFrame;
            Bitrate = bitrate;
            Channels = 2;
        }
    }
}
