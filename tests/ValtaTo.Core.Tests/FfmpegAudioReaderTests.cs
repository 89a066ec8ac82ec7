/*
 * xUnit creates a fresh instance for each test. The constructor initialises the FFmpeg libraries
 * from the repository folder and writes a new WAV file, and Dispose deletes it. The tests read
 * frames by timestamp and compare them with the sine computed at the 48 kHz output rate. They also
 * check how Probe classifies a WAV, an image and a text file.
 */
using SkiaSharp;
using ValtaTo.Core.Configuration;
using ValtaTo.Core.Platforms.Ffmpeg;
using ValtaTo.Core.Resources;
using Xunit;

namespace ValtaTo.Core.Tests;

/// <summary>
/// The FFmpeg audio reader on a 44.1 kHz stereo WAV written at run time: 1 kHz sine, amplitude
/// 0.5 on the left and 0.25 on the right, read back at 48 kHz.
/// </summary>
public sealed class FfmpegAudioReaderTests : IDisposable
{
    private const int InRate = 44100;
    private const double Seconds = 1.0;
    private static readonly AudioSettings Settings = new(48000, 1024, 128000);

    /// <summary>
    /// The GUID gives each instance its own file, so tests running side by side do not overwrite
    /// each other.
    /// </summary>
    private readonly string _wav = Path.Combine(Path.GetTempPath(), $"core-test-{Guid.NewGuid():N}.wav");

    public FfmpegAudioReaderTests()
    {
        VideoEditor.Init(FfmpegFolder());
        WriteWav(_wav);
    }

    /// <summary>
    /// stubs/ffmpeg at the repository root: the FFmpeg 7.1 libraries and the ffmpeg wrapper.
    /// </summary>
    internal static string FfmpegFolder()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test output folder to the first ancestor holding stubs/ffmpeg. If none
        // has it, Parent becomes null at the root and the loop throws.
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "ffmpeg")))
        {
            dir = dir.Parent!;
        }

        return Path.Combine(dir.FullName, "stubs", "ffmpeg");
    }

    public void Dispose() => File.Delete(_wav);

    private static void WriteWav(string path)
    {
        // 44100 frames; each stereo 16-bit frame takes 4 bytes.
        int frames = (int)(InRate * Seconds);
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write("RIFF"u8);
        // The RIFF size is 36 plus the data bytes: 4 for "WAVE", 8 + 16 for the fmt chunk and 8
        // for the data chunk header.
        writer.Write(36 + frames * 4);
        writer.Write("WAVEfmt "u8);
        // A 16-byte fmt chunk, format tag 1 for PCM, and 2 channels.
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)2);
        writer.Write(InRate);
        // Byte rate is the rate times 4, followed by a block align of 4 bytes and 16 bits per
        // sample.
        writer.Write(InRate * 4);
        writer.Write((short)4);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(frames * 4);
        for (int i = 0; i < frames; i++)
        {
            double value = Math.Sin(2 * Math.PI * 1000 * i / InRate);
            // Samples are interleaved, left then right, for every frame.
            writer.Write((short)Math.Round(value * 0.5 * short.MaxValue));
            writer.Write((short)Math.Round(value * 0.25 * short.MaxValue));
        }
    }

    /// <summary>
    /// Largest difference between a read frame and the sine at the given output sample.
    /// </summary>
    private static double MaxError(AudioFrame frame, long firstSample)
    {
        double worst = 0;
        for (int i = 0; i < frame.NumSamples; i++)
        {
            // Sample n at the output rate sits at time n / 48000, and the sine depends only on
            // time, so resampled output can be compared directly.
            double expected = Math.Sin(2 * Math.PI * 1000 * (firstSample + i) / Settings.SampleRate);
            worst = Math.Max(worst, Math.Abs(frame.GetChannelData(0)[i] - 0.5 * expected));
            worst = Math.Max(worst, Math.Abs(frame.GetChannelData(1)[i] - 0.25 * expected));
        }

        return worst;
    }

    [Fact]
    public void ReadsTheWholeFileResampledToTheOutputRate()
    {
        using var reader = new FfmpegAudioReader(_wav, Settings);
        long read = 0;
        int frames = 0;
        while (true)
        {
            // The timestamp comes from the samples read so far. For example, 1024 samples give
            // 1024 × 10 000 000 / 48 000 = 213 333 ticks after integer division.
            var frame = reader.Read(TimeSpan.FromTicks(read * TimeSpan.TicksPerSecond / Settings.SampleRate));
            // A frame that is not Initialized marks the end of the stream.
            if (!frame.Initialized)
            {
                break;
            }

            Assert.Equal(2, frame.NumChannels);
            Assert.Equal(Settings.SamplesPerFrame, frame.NumSamples);
            // The frame holding the end is padded with zeros.
            if (read + frame.NumSamples < Settings.SampleRate * Seconds - 64)
            {
                Assert.True(MaxError(frame, read) < 0.005, $"frame at sample {read} is off by {MaxError(frame, read)}");
            }

            read += frame.NumSamples;
            frames++;
        }

        // One second at 48 kHz fills 47 frames of 1024 samples.
        Assert.Equal((int)Math.Ceiling(Settings.SampleRate * Seconds / Settings.SamplesPerFrame), frames);
    }

    [Fact]
    public void SeeksToTheSampleOfTheRequestedTime()
    {
        using var reader = new FfmpegAudioReader(_wav, Settings);

        // Forward jump, then backward; each lands on the sample the time names, e.g. 0.3 s is 14400.
        foreach (var ms in new[] { 500, 317, 20 })
        {
            var frame = reader.Read(TimeSpan.FromMilliseconds(ms));
            // For example, 317 ms gives 317 × 48 000 / 1000 = 15 216, which is exact for whole
            // milliseconds.
            long sample = ms * Settings.SampleRate / 1000;
            Assert.True(MaxError(frame, sample) < 0.005, $"read at {ms} ms is off by {MaxError(frame, sample)}");
        }

        // Two seconds is past the end of the one-second file, so the frame comes back
        // uninitialised.
        Assert.False(reader.Read(TimeSpan.FromSeconds(2)).Initialized);
    }

    [Fact]
    public void ProbeTellsStreamableFromSilentAndUnreadableFiles()
    {
        // Probe returns the classification and passes a ready reader out, which the caller must
        // dispose.
        Assert.Equal(AudioProbeResult.Streamable, FfmpegAudioReader.Probe(_wav, Settings, out var probed));
        using (probed)
        {
            // The handed-over reader starts again from the requested time.
            Assert.True(MaxError(probed.Read(TimeSpan.Zero), 0) < 0.005);
        }

        var png = Path.ChangeExtension(_wav, ".png");
        var text = Path.ChangeExtension(_wav, ".txt");
        try
        {
            // A file with no audio stream gives NoAudio and a null reader, while plain text gives
            // Unsupported.
            using (var bitmap = new SKBitmap(8, 8))
            using (var data = bitmap.Encode(SKEncodedImageFormat.Png, 100))
            {
                File.WriteAllBytes(png, data.ToArray());
            }

            File.WriteAllText(text, "not media");

            Assert.Equal(AudioProbeResult.NoAudio, FfmpegAudioReader.Probe(png, Settings, out var none));
            Assert.Null(none);
            Assert.Equal(AudioProbeResult.Unsupported, FfmpegAudioReader.Probe(text, Settings, out _));
        }
        finally
        {
            File.Delete(png);
            File.Delete(text);
        }
    }
}
