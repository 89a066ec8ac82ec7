/*
 * Multiplies every sample of every channel in place by Volume, so 0.5 halves the amplitude and 0
 * silences the frame; Volume can be changed between calls.
 */
using ValtaTo.Core.Resources;

namespace ValtaTo.Core.Filters.Audio;

public class VolumeFilter : AudioFilter
{
    public float Volume { get; set; }

    public VolumeFilter(float volume)
    {
        Volume = volume;
    }

    public override void Apply(AudioFrame frame)
    {
        for (int channel = 0; channel < frame.NumChannels; channel++)
        {
            var span = frame.GetChannelData(channel);
            for (int i = 0; i < frame.NumSamples; i++)
            {
                ref var sample = ref span[i];
                sample *= Volume;
            }
        }
    }
}
