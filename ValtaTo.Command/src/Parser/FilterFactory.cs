/*
 * Turns a dynamically typed JSON filter object into an audio or image filter by switching on its
 * "type" string, and returns null for unknown or missing types. Image parameters that are absent
 * default to 0. Bleep specs are checked field by field, with their millisecond ranges converted to
 * seconds before the filter is built.
 */
using ValtaTo.Core.Configuration;
using ValtaTo.Core.Filters;
using ValtaTo.Core.Filters.Audio;
using ValtaTo.Core.Filters.Image;

#pragma warning disable CS8520

namespace ValtaTo.Command.Parser;

public class FilterFactory
{
    private VideoSettings _videoSettings;

    public FilterFactory(VideoSettings videoSettings)
    {
        _videoSettings = videoSettings;
    }

    public Filter GetFilter(dynamic jsonFilter)
    {
        string type = jsonFilter.type;
        // A missing "type" reads as a null string, which falls to the discard arm, so callers must
        // expect null as well as a filter.
        return type switch
        {
            "volume" => new VolumeFilter((float)jsonFilter.volume),
            "bleep" => ParseBleep(jsonFilter),

            "gaussianBlur" => new GaussianBlurFilter((float)(jsonFilter.sigma ?? 0)),
            "grayscale" => new GrayscaleFilter(),
            "contrast" => new ContrastFilter((float)(jsonFilter.value ?? 0)),
            "hue" => new HueFilter((float)(jsonFilter.degrees ?? 0)),
            "saturation" => new SaturationFilter((float)(jsonFilter.amount ?? 0)),
            "sepia" => new SepiaFilter((float)(jsonFilter.amount ?? 0)),
            "brightness" => new BrightnessFilter((float)(jsonFilter.amount ?? 0)),
            _ => null
        };
    }

    // bleep filter spec: { "type": "bleep", "ranges": [{ "from": 0, "to": 250 }, ...],
    // "mode": "beep" | "mute", "frequency": 1000, "gain": 0.25 } — from/to are in milliseconds.
    private static BleepFilter ParseBleep(dynamic jsonFilter)
    {
        if (jsonFilter.ranges == null)
        {
            throw new ArgumentException("bleep filter requires a \"ranges\" array of { from, to } in milliseconds");
        }

        var ranges = new List<BleepRange>();
        // An empty "ranges" array passes this loop and yields a bleep filter with no ranges.
        foreach (var range in jsonFilter.ranges)
        {
            if (range.from == null || range.to == null)
            {
                throw new ArgumentException("every bleep range requires \"from\" and \"to\" in milliseconds");
            }

            double from = (double)range.from;
            double to = (double)range.to;
            // NaN fails every comparison, so it needs its own test. "to <= from" rejects
            // zero-length ranges such as { from: 250, to: 250 }.
            if (double.IsNaN(from) || double.IsNaN(to) || from < 0 || to <= from)
            {
                throw new ArgumentException($"invalid bleep range {{ from: {from}, to: {to} }}: requires 0 <= from < to");
            }

            // For example, { from: 250, to: 1500 } becomes 0.25 to 1.5 seconds.
            ranges.Add(new BleepRange(from / 1000d, to / 1000d));
        }

        string modeName = (string)(jsonFilter.mode ?? "beep");
        var mode = modeName switch
        {
            "beep" => BleepMode.Beep,
            "mute" => BleepMode.Mute,
            _ => throw new ArgumentException($"unknown bleep mode \"{modeName}\": expected \"beep\" or \"mute\"")
        };

        double frequency = (double)(jsonFilter.frequency ?? 1000d);
        // The negated form also rejects NaN, since NaN > 0 is false.
        if (!(frequency > 0))
        {
            throw new ArgumentException($"bleep frequency must be positive, got {frequency}");
        }

        float gain = (float)(jsonFilter.gain ?? 0.25f);
        // Zero gain is allowed, and NaN is rejected in the same way as in the frequency check.
        if (!(gain >= 0))
        {
            throw new ArgumentException($"bleep gain must not be negative, got {gain}");
        }

        return new BleepFilter(ranges, mode, frequency, gain);
    }
}
