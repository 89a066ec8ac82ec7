// Stand-in for the FFMediaToolkit package: H.264 speed presets.
namespace FFMediaToolkit.Encoding;

/// <summary>
/// Speed/size trade-off of the H.264 encoder; the lower-case name is the libx264 preset.
/// </summary>
public enum EncoderPreset
{
    Fast,
}
