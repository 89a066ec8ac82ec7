// Stands in for the SubtitlesParser package: the subtitle item that its parsers return.
namespace SubtitlesParser.Classes;

/// <summary>
/// One subtitle cue: its start and end in milliseconds and its text lines.
/// </summary>
public class SubtitleItem
{
    public int StartTime { get; set; }

    public int EndTime { get; set; }

    public List<string> Lines { get; set; } = new();
}
