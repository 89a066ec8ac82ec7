// Stand-in for the FFMediaToolkit package: builder of a new media file.
namespace FFMediaToolkit.Encoding;

/// <summary>
/// Collects the streams of a new file; <see cref="Create"/> opens it for writing.
/// </summary>
public sealed class MediaBuilder
{
    private readonly string _path;
    private VideoEncoderSettings _video;
    private AudioEncoderSettings _audio;

    private MediaBuilder(string path)
    {
        _path = path;
    }

    /// <summary>Starts a file at <paramref name="path"/>; its extension picks the container.</summary>
    public static MediaBuilder CreateContainer(string path) => new(path);

    public MediaBuilder WithVideo(VideoEncoderSettings settings)
    {
        _video = settings;
        return this;
    }

    public MediaBuilder WithAudio(AudioEncoderSettings settings)
    {
        _audio = settings;
        return this;
    }

    /// <summary>Creates the file and writes its header.</summary>
    public MediaOutput Create() => new(_path, _video, _audio);
}
