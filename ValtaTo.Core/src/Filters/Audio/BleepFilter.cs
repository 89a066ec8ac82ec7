using ValtaTo.Core.Resources;

namespace ValtaTo.Core.Filters.Audio;

// An audible-censoring range in the source timeline, in seconds.
public readonly struct BleepRange
{
    public double From { get; }

    public double To { get; }

    public BleepRange(double from, double to)
    {
        From = from;
        To = to;
    }
}

public class BleepFilter : AudioFilter
{
    // Envelope ramp applied on each side of a range, so the censored edges
    // fade in and out instead of leaving an audible click.
    private const double RampSeconds = 0.01;

    /// <summary>
    /// Sorted by start and non-overlapping after MergeRanges, which the cursor and early break rely
    /// on.
    /// </summary>
    private readonly BleepRange[] _ranges;
    private readonly BleepMode _mode;
    private readonly double _frequency;
    private readonly float _beepGain;

    // Ranges entirely behind the stream position are skipped; the cursor is
    // reset when a frame starts earlier than the previous one.
    private int _rangeCursor;

    /// <summary>
    /// Opts into the overload with the source timestamp, which this filter needs for its ranges.
    /// </summary>
    public override bool IsSourceTimed => true;

    private double _lastFrameStart = double.NegativeInfinity;

    public BleepFilter(IEnumerable<BleepRange> ranges, BleepMode mode = BleepMode.Beep,
        double frequency = 1000, float beepGain = 0.25f)
    {
        _ranges = MergeRanges(ranges);
        _mode = mode;
        _frequency = frequency;
        _beepGain = beepGain;
    }

    /// <summary>
    /// Left empty on purpose: without source time, ranges cannot be placed.
    /// </summary>
    public override void Apply(AudioFrame frame)
    {
        // Without a source timeline there is nothing to censor against.
    }

    public override void Apply(AudioFrame frame, TimeSpan sourceTimestamp, int sampleRate)
    {
        if (_ranges.Length == 0 || !frame.Initialized)
        {
            return;
        }

        var frameStart = sourceTimestamp.TotalSeconds;
        // E.g. 1024 samples at 48000 Hz span about 21.3 ms.
        var frameEnd = frameStart + frame.NumSamples / (double)sampleRate;

        // A seek backwards would leave the cursor past ranges that now apply, so scanning
        // restarts.
        if (frameStart < _lastFrameStart)
        {
            _rangeCursor = 0;
        }

        _lastFrameStart = frameStart;

        // Skips ranges whose fade-out ended before this frame; the ramp margin keeps a trailing
        // fade in view.
        while (_rangeCursor < _ranges.Length && _ranges[_rangeCursor].To + RampSeconds < frameStart)
        {
            _rangeCursor++;
        }

        // Only the nearest remaining range is tested, since later ones start later.
        if (_rangeCursor < _ranges.Length && _ranges[_rangeCursor].From - RampSeconds < frameEnd)
        {
            CensorFrame(frame, frameStart, sampleRate);
        }
    }

    // Writes the replacement signal crossfaded against the original audio by the
    // range envelope: wherever t lies inside a range the frame equals
    // base*(1-e) + replacement*e, so e=1 is the fully censored signal and e=0
    // leaves the source untouched. Out-of-range frames are never visited.
    private void CensorFrame(AudioFrame frame, double frameStart, int sampleRate)
    {
        for (int i = 0; i < frame.NumSamples; i++)
        {
            var t = frameStart + i / (double)sampleRate;
            var envelope = Envelope(t);

            if (envelope <= 0f)
            {
                continue;
            }

            var replacement = _mode == BleepMode.Mute
                ? 0f
                : _beepGain * (float)Math.Sin(2 * Math.PI * _frequency * t);

            for (int channel = 0; channel < frame.NumChannels; channel++)
            {
                var data = frame.GetChannelData(channel);
                // Blends per channel in place; with Mute the frame fades to silence.
                data[i] = data[i] * (1 - envelope) + replacement * envelope;
            }
        }
    }

    // 1 inside a range; falling to 0 along a raised cosine over RampSeconds either side.
    // When two ranges' or ramps' edges overlap, the larger falloff wins.
    private float Envelope(double t)
    {
        double envelope = 0;

        // Starts at the cursor because earlier ranges already ended before this frame.
        for (var i = _rangeCursor; i < _ranges.Length; i++)
        {
            var range = _ranges[i];
            if (range.From - RampSeconds > t)
            {
                break;
            }

            if (t >= range.From && t <= range.To)
            {
                return 1f;
            }

            if (t < range.From)
            {
                // Fade-in: 0 at RampSeconds before From, reaching 1 at From; e.g. 5 ms before
                // gives 0.5.
                envelope = Math.Max(envelope, 0.5 - 0.5 * Math.Cos(Math.PI * (t - (range.From - RampSeconds)) / RampSeconds));
            }
            else if (t < range.To + RampSeconds)
            {
                // Fade-out mirrors it: 1 at To, 0 at To plus RampSeconds.
                envelope = Math.Max(envelope, 0.5 + 0.5 * Math.Cos(Math.PI * (t - range.To) / RampSeconds));
            }
        }

        return (float)envelope;
    }

    private static BleepRange[] MergeRanges(IEnumerable<BleepRange> ranges)
    {
        var merged = new List<BleepRange>();
        // Empty or reversed ranges are dropped; the rest are sorted by start.
        foreach (var range in ranges.Where(r => r.To > r.From).OrderBy(r => r.From))
        {
            // Touching or overlapping ranges join; e.g. 1-3 and 2-5 become 1-5.
            if (merged.Count > 0 && range.From <= merged[^1].To)
            {
                var previous = merged[^1];
                merged[^1] = new BleepRange(previous.From, Math.Max(previous.To, range.To));
            }
            else
            {
                merged.Add(range);
            }
        }

        return merged.ToArray();
    }
}
