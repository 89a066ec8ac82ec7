using SkiaSharp;

namespace ValtaTo.Core.Resources;

/// <summary>
/// Timing of one word inside a subtitle.
/// </summary>
public struct WordCue
{
    public WordCue(string text, TimeSpan start, TimeSpan end)
    {
        Text = text;
        Start = start;
        End = end;
    }

    public string Text { get; init; }
    
    public TimeSpan Start { get; init; }
    
    public TimeSpan End { get; init; }
}

/// <summary>
/// Subtitle with text and timings.
/// </summary>
public struct Subtitle
{
    /// <summary>
    /// Words, Color, Style and coordinates are optional and left unset by this constructor.
    /// </summary>
    public Subtitle(string text, TimeSpan start, TimeSpan end)
    {
        Text = text;
        Start = start;
        End = end;
    }

    /// <summary>
    /// Start of the subtitle.
    /// </summary>
    public TimeSpan Start { get; init; }
    
    /// <summary>
    /// End of the subtitle
    /// </summary>
    public TimeSpan End { get; init; }
    
    /// <summary>
    /// Text value of the subtitle
    /// </summary>
    public string Text { get; init; }
    
    /// <summary>
    /// Optional sequence of words used in the sentence.
    /// </summary>
    public IReadOnlyList<WordCue>? Words { get; set; }

    /// <summary>
    /// Optional color of the subtitle
    /// </summary>
    public SKColor? Color { get; set; }
    
    /// <summary>
    /// Optional style of the subtitle
    /// </summary>
    public SKFontStyle? Style { get; set; }
    
    /// <summary>
    /// X coordinate where the subtitles should appear.
    /// </summary>
    public int X { get; set; }
    
    /// <summary>
    /// Y coordinate where the subtitles should appear.
    /// </summary>
    public int Y { get; set; }
    
    /// <summary>
    /// True if the subtitle has set coordinates
    /// </summary>
    public bool HasCustomCoordinates { get; set; }
}

/// <summary>
/// Resource which produces subtitles
/// </summary>
public abstract class SubtitlesResource: Resource
{
    /// <summary>
    /// Implementations map a timestamp to the subtitle shown at that moment.
    /// </summary>
    public SubtitlesResource(string id) : base(id)
    {
    }


    /// <summary>
    /// Gets a subtitle for a given timestamp.
    /// </summary>
    /// <param name="timestamp">Timestamp of the subtitle</param>
    public abstract Subtitle? GetSubtitle(TimeSpan timestamp);
}
