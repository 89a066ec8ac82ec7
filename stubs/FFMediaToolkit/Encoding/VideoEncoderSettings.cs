// Stand-in for the FFMediaToolkit package: settings of the video stream of a new file.
namespace FFMediaToolkit.Encoding;

/// <summary>
/// Size, frame rate, codec and preset of an encoded video stream (YUV 4:2:0).
/// </summary>
public class VideoEncoderSettings
{
    public VideoEncoderSettings(int width, int height, int framerate, VideoCodec codec)
    {
        VideoWidth = width;
        VideoHeight = height;
        Framerate = framerate;
        Codec = codec;
    }

    public EncoderPreset EncoderPreset { get; set; }

    internal int VideoWidth { get; }

    internal int VideoHeight { get; }

    internal int Framerate { get; }

    internal VideoCodec Codec { get; }
}
