namespace ValtaTo.Core.Resources;

/// <summary>
/// Samples are stored planar, one array per channel, with every channel expected to hold the same
/// number of samples.
/// </summary>
public ref struct AudioFrame
{
    private float[][]? _samples;
    public int NumChannels => _samples?.Length ?? 0;

    public int NumSamples
    {
        get
        {
            // A default frame with no samples reports zero samples instead of failing.
            if (NumChannels <= 0)
                return 0;
            
            return _samples![0].Length;
        }
    }

    public bool Initialized => _samples != null;

    public AudioFrame(float[][] samples)
    {
        _samples = samples;
    }

    /// <summary>
    /// The flat input must be planar, with each channel's samples in one contiguous block, not
    /// interleaved. Any remainder after dividing by channels is dropped.
    /// </summary>
    public AudioFrame(float[] samples, int channels)
    {
        _samples = new float[channels][];

        var numSamples = samples.Length / channels;
        for (var ch = 0; ch < channels; ch++)
        {
            var chSamples = new float[numSamples];

            Array.Copy(samples, ch * numSamples, chSamples, 0, numSamples);

            _samples[ch] = chSamples;
        }
    }

    /// <summary>
    /// Gets a Span of samples for the given channel.
    /// </summary>
    /// <param name="channel">A channel to get samples from</param>
    /// <returns>An array of samples</returns>
    public Span<float> GetChannelData(int channel)
    {
        // The span wraps the stored array, so writes through it change this frame.
        return new Span<float>(_samples![channel]);
    }

    /// <summary>
    /// Gets all samples
    /// </summary>
    /// <returns>Array for Array of samples for all channels</returns>
    public float[][] GetSamples()
    {
        return _samples!;
    }

    /// <summary>
    /// Updates the samples for a given channel.
    /// </summary>
    /// <param name="samples">Samples to set. Has to have the same length as NumSamples</param>
    /// <param name="channel">Channel to update</param>
    public void UpdateChannelData(float[] samples, int channel)
    {
        _samples![channel] = samples;
    }

    /// <summary>
    /// Gets all samples in a single flattened float array
    /// </summary>
    /// <returns>Flatted array of sample for all channels</returns>
    public float[] GetFlattenedChannelSamples()
    {
        // Output is planar in channel order; 2 channels of 1024 samples give 2048 values.
        var samples = new float[NumChannels * NumSamples];
        for (var i = 0; i < NumChannels; i++)
        {
            Array.Copy(_samples![i], 0, samples, i * NumSamples, NumSamples);
        }

        return samples;
    }
}
