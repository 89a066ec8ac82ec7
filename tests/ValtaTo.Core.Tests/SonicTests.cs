/*
 * Feeds one second of a 440 Hz mono sine through Sonic in 1024-sample blocks at several speeds,
 * draining the output after each write. It then checks that the output length scales by 1/speed
 * and that the pitch stays near 440 Hz.
 */
using ValtaTo.Core.Platforms.Sonic;
using Xunit;

namespace ValtaTo.Core.Tests;

public class SonicTests
{
    [Theory]
    [InlineData(0.3f)]
    [InlineData(0.75f)]
    [InlineData(1.5f)]
    [InlineData(3f)]
    public void Speed_ScalesLengthAndKeepsPitch(float speed)
    {
        const int rate = 48000, frame = 1024, total = rate;
        var sonic = new Sonic(rate, 1);
        sonic.setSpeed(speed);

        var output = new List<float>();
        var input = new float[frame];
        var read = new float[frame];
        for (int position = 0; position < total; position += frame)
        {
            for (int i = 0; i < frame; i++)
                input[i] = MathF.Sin(2 * MathF.PI * 440 * (position + i) / rate);
            sonic.writeFloatSpanToStream(input, frame);

            // Draining after every write keeps the collected output in step with the input.
            while (sonic.samplesAvailable() > 0)
            {
                int count = sonic.readFloatFromStream(read, frame);
                output.AddRange(read.Take(count));
            }
        }

        // A few periods stay buffered at the end of the stream.
        Assert.InRange(output.Count, total / speed * 0.95, total / speed * 1.01);

        // For example, at speed 1.5 about 32 000 samples are expected, and 30 400 to 32 320 are
        // accepted.
        int crossings = 0;
        for (int i = 1; i < output.Count; i++)
            if (output[i - 1] < 0 != output[i] < 0)
                crossings++;
        // Each period crosses zero twice. So the crossings are halved and divided by the output
        // length in seconds, and 440 Hz over one second gives about 880 crossings.
        double frequency = crossings / 2.0 / ((double)output.Count / rate);
        Assert.InRange(frequency, 430, 450);
    }
}
