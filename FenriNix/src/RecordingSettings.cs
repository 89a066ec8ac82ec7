/*
 * Groups the options of a recording session, covering output, audio, video, capture source and
 * preview, into one immutable value.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;

/// <summary>
/// As a positional record, two instances are equal when all parameters match, and a with expression
/// gives a copy with some settings changed.
/// </summary>
internal record RecordingSettings(
    string Output,
    bool NoAudio,
    bool NoSystemAudio,
    bool NoMic,
    string Mic,
    int Bitrate,
    int Framerate,
    int Width,
    int Height,
    int ABitrate,
    string Display,
    bool Debug,
    bool Downmix,
    int MicChannel,
    bool Fragmented,
    float MicGain,
    float SystemAudioGain,
    bool AppAudio,
    string WindowTitle,
    string Executable,
    string WebcamLocation,
    string Webcam,
    bool GameCapture,
    bool Preview,
    int PreviewWidth,
    int PreviewHeight,
    string Home,
    string ObsVersion);
