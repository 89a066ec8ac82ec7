using System.Diagnostics;
using FFMediaToolkit.Decoding;
using SkiaSharp;
using ValtaTo.Core.Configuration;
using ValtaTo.Core.Logger;
using ValtaTo.Core.Platforms.Ffmpeg;
using ValtaTo.Core.Platforms.Shared;
using ValtaTo.Core.Resources;

namespace ValtaTo.Command.Loaders;

/// <summary>
/// Turns the resource entries of an edit config into resources for the configured output format.
/// </summary>
public class ResourceLoader
{
    private readonly string _ffmpegPath;
    private readonly AudioSettings _audioSettings;

    public ResourceLoader(string ffmpegPath, VideoSettings videoSettings, AudioSettings audioSettings)
    {
        _ffmpegPath = ffmpegPath;
        _audioSettings = audioSettings;
    }

    /// <summary>
    /// The file is opened once here for its frame size; frames are decoded later by the resource.
    /// </summary>
    public VideoResource LoadVideoResource(string id, string path)
    {
        using var file = MediaFile.Open(path, new MediaOptions { StreamsToLoad = MediaMode.Video });
        var frameSize = file.Video.Info.FrameSize;
        return new FfmpegVideoResource(id, path, new VideoMetadata(frameSize.Width, frameSize.Height));
    }

    /// <summary>
    /// A file FFmpeg can stream is read as it is, one it can't is first converted by the ffmpeg
    /// program into the temporary folder, and a file without audio gives silence.
    /// </summary>
    public AudioResource LoadAudioResource(string id, string path)
    {
        switch (FfmpegAudioResource.Probe(path, _audioSettings, out var reader))
        {
            case AudioProbeResult.Streamable:
                return new FfmpegAudioResource(id, path, _audioSettings, reader);
            case AudioProbeResult.NoAudio:
                Log.Warn($"Resource {id} ({path}) has no audio stream; it plays as silence");
                return new SilentAudioResource(id, _audioSettings);
            default:
                return new FfmpegAudioResource(id, ConvertAudio(id, path), _audioSettings);
        }
    }

    /// <summary>
    /// Decoded to RGBA up front, the pixel order the OpenGL tools upload.
    /// </summary>
    public ImageResource LoadImageResource(string id, string path)
    {
        using var codec = SKCodec.Create(path) ?? throw new ArgumentException($"Can't decode image of resource {id}: {path}");
        var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Rgba8888, SKAlphaType.Premul);
        using var bitmap = SKBitmap.Decode(codec, info);
        return new FileImageResource(id, SKImage.FromBitmap(bitmap));
    }

    public SubtitlesResource LoadSubtitlesResource(string id, string path)
    {
        if (string.Equals(Path.GetExtension(path), ".vtt", StringComparison.OrdinalIgnoreCase))
        {
            return new VttSubtitlesResource(id, path);
        }

        return new BasicSubtitlesResource(id, path);
    }

    private string ConvertAudio(string id, string path)
    {
        var output = Path.Combine(TemporaryFolder.GetTemporaryFolder(), Guid.NewGuid().ToString("N") + ".wav");
        Log.Info($"Converting audio of resource {id} ({path}) to {output}");

        var executableName = Environment.OSVersion.Platform == PlatformID.Win32NT ? "ffmpeg.exe" : "ffmpeg";
        var startInfo = new ProcessStartInfo(Path.Combine(_ffmpegPath, executableName))
        {
            UseShellExecute = false,
            RedirectStandardError = true
        };
        foreach (var argument in new[] { "-y", "-loglevel", "error", "-i", path, "-vn",
                     "-ac", _audioSettings.Channels.ToString(), "-ar", _audioSettings.SampleRate.ToString(),
                     "-c:a", "pcm_f32le", output })
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = Process.Start(startInfo)!;
        var errors = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
        {
            throw new Exception($"Can't convert audio of resource {id} ({path}): {errors}");
        }

        return output;
    }
}
