// Stands in for the SubtitlesParser package: its SubParser, here reading SubRip (.srt) only.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace SubtitlesParser.Classes.Parsers;

/// <summary>
/// Parses a subtitle stream into its cues.
/// </summary>
public class SubParser
{
    private static readonly Regex TimingLine = new(
        @"^\s*(\d+):(\d{1,2}):(\d{1,2})[,.](\d{1,3})\s*-->\s*(\d+):(\d{1,2}):(\d{1,2})[,.](\d{1,3})",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Reads SubRip cues: an optional number line, a `hh:mm:ss,mmm --> hh:mm:ss,mmm` line and
    /// text lines up to a blank line. A BOM and CRLF line ends are accepted.
    /// </summary>
    /// <exception cref="FormatException">The stream holds no valid SubRip cues.</exception>
    public List<SubtitleItem> ParseStream(Stream stream)
    {
        string text;
        using (var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, true))
        {
            text = reader.ReadToEnd();
        }

        string[] lines = text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
        var items = new List<SubtitleItem>();
        int i = 0;

        while (i < lines.Length)
        {
            if (string.IsNullOrWhiteSpace(lines[i]))
            {
                i++;
                continue;
            }

            // The cue number line is optional; the timing line follows it.
            Match match = TimingLine.Match(lines[i]);
            if (!match.Success && i + 1 < lines.Length)
                match = TimingLine.Match(lines[++i]);

            if (!match.Success)
                throw new FormatException($"Stream is not a valid SubRip (.srt) subtitle: expected a timing line at line {i + 1}.");

            var item = new SubtitleItem
            {
                StartTime = ToMilliseconds(match, 1),
                EndTime = ToMilliseconds(match, 5),
            };
            i++;

            while (i < lines.Length && !string.IsNullOrWhiteSpace(lines[i]))
                item.Lines.Add(lines[i++]);

            items.Add(item);
        }

        if (items.Count == 0)
            throw new FormatException("Stream is not a valid SubRip (.srt) subtitle: it holds no cues.");

        return items;
    }

    private static int ToMilliseconds(Match match, int group)
    {
        int Part(int offset) => int.Parse(match.Groups[group + offset].Value, CultureInfo.InvariantCulture);
        // Fractions shorter than three digits are tenths or hundredths, e.g. ",5" is 500 ms.
        string fraction = match.Groups[group + 3].Value.PadRight(3, '0');
        return ((Part(0) * 60 + Part(1)) * 60 + Part(2)) * 1000 + int.Parse(fraction, CultureInfo.InvariantCulture);
    }
}
