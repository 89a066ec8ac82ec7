namespace ValtaTo.Core.Platforms.Ffmpeg;

/// <summary>
/// Size in pixels of the decoded frames of a video file.
/// </summary>
public record struct VideoMetadata(int Width, int Height);
