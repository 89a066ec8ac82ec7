using ValtaTo.Core.Configuration;
using ValtaTo.Core.Elements;
using ValtaTo.Core.Resources;

namespace ValtaTo.Core.Processors;

public class AudioProcessor
{
    /// <summary>
    /// Threshold for the mix curve after samples are shifted into the 0–2 range.
    /// </summary>
    private const float SampleMedianRange = 1.0f;
    private Context _context;
    
    public AudioProcessor(Context context)
    {
        _context = context;
    }

    public AudioFrame ProcessFrame(TimeSpan timestamp, TimeSpan deltaTime)
    {
        // Get sounds with their timestamps
        var audioElements = _context.Configuration.GetSortedElementsBetween<AudioElement>(timestamp);

        // Starts uninitialised; if nothing sounds in this slice, the returned frame has no
        // samples.
        var resultFrame = new AudioFrame();
        
        foreach (var element in audioElements)
        {
            var samples = element.Process(_context, timestamp, deltaTime);
            
            if (samples.Initialized && samples.NumChannels > 0)
            {
                if (resultFrame.Initialized)
                {
                    MixFrames(resultFrame, samples);
                }
                else
                {
                    // The first audible frame becomes the mix target, so later elements are mixed
                    // into its arrays in place.
                    resultFrame = samples;
                }
            }

            // Checking the end of the slice frees an element only after its last frame has been
            // processed.
            if (element.HasEnded(timestamp + deltaTime))
            {
                FreeEndedElement(element);
            }
        }

        return resultFrame;
    }

    /// <summary>
    /// Mixes the Second AudioFrame into the first one, modifying the first one.
    /// </summary>
    /// <param name="first">First audio frame to merge samples into</param>
    /// <param name="second">Second audio frame to merge the samples from</param>
    private void MixFrames(AudioFrame first, AudioFrame second)
    {
        // Only the shorter length is mixed; extra samples in the first frame remain unchanged.
        var samples = Math.Min(first.NumSamples, second.NumSamples);
        
        for (var ch = 0; ch < first.NumChannels; ch++)
        {
            var firstSamples = first.GetChannelData(ch);
            // If the second frame has fewer channels, its channel 0 is reused, so mono spreads to
            // every channel.
            var secondSamples = ch < second.NumChannels ? second.GetChannelData(ch) : second.GetChannelData(0);

            for (var i = 0; i < samples; i++)
            {
                firstSamples[i] = MixSamples(firstSamples[i], secondSamples[i]);
            }
        }
    }
    
    /// <summary>
    /// Sample Mixing taken from Unreal Engine.
    /// </summary>
    /// <param name="first">First sample</param>
    /// <param name="second">Second sample to be mixed with the first one</param>
    /// <returns>Mixed sample</returns>
    private float MixSamples(float first, float second)
    {
        // Shifts samples from -1..1 into 0..2 so the curve works on non-negative values.
        first++;
        second++;
        
        float result;
        if (first < SampleMedianRange || second < SampleMedianRange)
        {
            // When either input is quiet, multiplication keeps the result small; 0.5 and 0.5 give
            // 0.25, which becomes -0.75 after the shift back.
            result = first * second;
        }
        else
        {
            // For loud inputs this curve keeps the result at or below 2, so after the shift back 1
            // and 1 mix to 1 instead of 2.
            result = 2.0f * (first + second) - (first * second) / SampleMedianRange - 2.0f;
        }

        result--;
        
        return result;
    }

    private void FreeEndedElement(AudioElement element)
    {
        // The element is removed from the configuration and its resource is unlinked, so later
        // frames skip it.
        _context.Configuration.FreeElement(element);
        _context.ResourceManager.Unlink(element);
    }
}
