using ValtaTo.Core.Resources;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ValtaTo.Core.Platforms.Shared
{
    /// <summary>
    /// Subtitles resource for WebVTT (.vtt) files with word-by-word timing support.
    /// </summary>
    /// <remarks>
    /// Supports the WebVTT format including:
    /// - WEBVTT file header (and any trailing text on that line)
    /// - NOTE blocks (ignored)
    /// - Inline timestamps like &lt;00:00:14.415&gt; for word timing
    /// - Styling HTML tags like &lt;c&gt; and &lt;/c&gt; (stripped from output)
    /// 
    /// Word timing is populated in Subtitle.Words: every word is a WordCue with
    /// an exact (start, end) time. When inline timestamps are present, the
    /// boundaries come from the file. When they're absent, the cue duration is
    /// split equally across words. Either way, consumers get cues to drive a
    /// karaoke highlight.
    /// </remarks>
    public class VttSubtitlesResource : SubtitlesResource
    {
        // Matches a cue timing line; tolerant of trailing cue-settings
        // (e.g. "align:left line:10%") which some auto-captioning tools write after the range.
        private static readonly Regex TimingLineRegex = new(@"^(\d{2}:\d{2}:\d{2}\.\d{3})\s*-->\s*(\d{2}:\d{2}:\d{2}\.\d{3})",
            RegexOptions.Compiled);

        // Matches inline WEBVTT timestamps inside cue payloads, e.g. <00:00:14.415>.
        // The payload can carry these markers with no whitespace between them and the
        // surrounding text, so we parse them ourselves when populating the per-word
        // timings on the subtitle.
        private static readonly Regex InlineTimestampRegex = new(@"<(\d{2}:\d{2}:\d{2}\.\d{3})>",
            RegexOptions.Compiled);

        // Matches an isolated "HH:MM:SS.mmm" string with nothing else around it. Used
        // after Split to identify which pieces are actual timestamp markers vs payload.
        private static readonly Regex TimestampFormatRegex = new(@"^\d{2}:\d{2}:\d{2}\.\d{3}$",
            RegexOptions.Compiled);

        private readonly string _path;
        private List<Subtitle> _subtitles;
        private bool _loaded;
        private Subtitle? _lastSubtitle;
        /// <summary>
        /// Initialize a new instance of <see cref="VttSubtitlesResource"/>.
        /// </summary>
        /// <param name="id">The resource identifier.</param>
        /// <param name="path">The path to the .vtt file.</param>
        public VttSubtitlesResource(string id, string path) : base(id)
        {
            _path = path;
        }

        /// <inheritdoc />
        public override Subtitle? GetSubtitle(TimeSpan timestamp)
        {
            // A cache hit skips the list search; only the first lookup pays for parsing the file.
            if (_lastSubtitle != null)
            {
                // Check if the timestamp is still within the last subtitle for performance
                if (timestamp >= _lastSubtitle?.Start && timestamp <= _lastSubtitle?.End)
                {
                    return _lastSubtitle;
                }
            }

            if (!_loaded)
                LoadFile();

            // Find the subtitle that is within the timestamp
            Subtitle subtitle = _subtitles.Find(x => timestamp >= x.Start && timestamp <= x.End);

            // No cue covers this timestamp; the cache keeps its previous cue.
            if (subtitle.Text == null)
                return null;

            _lastSubtitle = subtitle;
            return subtitle;
        }

        /// <summary>
        /// Load and parse the .vtt file without any external packages.
        /// Supports word-by-word timing with inline timestamp tags.
        /// </summary>
        private void LoadFile()
        {
            // Parsing runs once per instance; _loaded stops a second read of the file.
            _subtitles = new List<Subtitle>();
            
            // Read all lines from the VTT file
            var lines = File.ReadAllLines(_path);
            
            int index = 0;
            
            // Skip WEBVTT header and any NOTE blocks that begin the file.
            // WEBVTT line itself can be followed by arbitrary text on the same line, e.g. "WEBVTT Hello".
            while (index < lines.Length)
            {
                var line = lines[index].Trim();
                // Blank lines and any line starting with WEBVTT are both skipped here, so leading
                // blank lines before the header are tolerated.
                if (line.StartsWith("WEBVTT") || string.IsNullOrEmpty(line))
                {
                    index++;
                    continue;
                }
                
                if (line.StartsWith("NOTE"))
                {
                    // Skip the whole NOTE block (until blank line after a run of comments)
                    index++;
                    // A NOTE block ends at the first blank line; every non-blank line before it
                    // belongs to the note.
                    while (index < lines.Length && !string.IsNullOrEmpty(lines[index].Trim()))
                    {
                        index++;
                    }
                    continue;
                }
                
                // The first line that is neither header, blank nor NOTE starts the cue section,
                // and is not consumed here.
                break;
            }
            
            while (index < lines.Length)
            {
                var currentLine = lines[index];
                
                // A timestamp line contains "-->"; sequence-number lines (pure digits) and
                // other metadata get skipped.
                if (string.IsNullOrWhiteSpace(currentLine))
                {
                    index++;
                    continue;
                }

                // Cue identifiers and any other non-timing lines are dropped, so cue ids never
                // reach the output.
                if (!currentLine.Contains("-->"))
                {
                    index++;
                    if (index >= lines.Length) break;
                    continue;
                }

                var match = TimingLineRegex.Match(currentLine);
                // A line with "-->" but no HH:MM:SS.mmm range, such as an MM:SS.mmm short form, is
                // skipped along with nothing else; its payload lines are then skipped one by one
                // as non-timing lines.
                if (!match.Success)
                {
                    index++;
                    continue;
                }

                TimeSpan startTime = ParseTimestamp(match.Groups[1].Value);
                TimeSpan endTime = ParseTimestamp(match.Groups[2].Value);
                
                index++;
                
                // Collect subtitle content lines
                var contentLines = new List<string>();
                // The payload runs until the next blank line or end of file.
                while (index < lines.Length && !string.IsNullOrWhiteSpace(lines[index]))
                {
                    contentLines.Add(lines[index]);
                    index++;
                }
                
                string payload = string.Join("\n", contentLines);

                // Populate per-word cues from inline timestamps if present, else fall back to
                // an even split of the cue duration across every word so karaoke-style highlighting
                // still works on files that omit per-word timestamps.
                var wordCues = ParseWordCues(payload, startTime, endTime);

                string cleanText = StripVttTags(payload);

                // Words stays null when the payload has no words, so consumers can tell "no
                // timing" from an empty list.
                Subtitle subtitle = new(cleanText, startTime, endTime)
                {
                    Words = wordCues.Count > 0 ? wordCues : null,
                };

                _subtitles.Add(subtitle);
            }
            
            _loaded = true;
        }

        /// <summary>
        /// Extract per-word timing from a WebVTT cue payload.
        /// </summary>
        /// <remarks>
        /// Primary path: the payload carries &lt;HH:MM:SS.mmm&gt; stamps per WEBVTT spec.
        /// The timestamp owns every word that follows it until the next timestamp (or the
        /// end of the cue), per the spec's cue-text grammar.
        ///
        /// Fallback path: words without a preceding inline timestamp get an even split of the
        /// time from the cue start to the first stamp (or the cue end).
        /// </remarks>
        private static List<WordCue> ParseWordCues(string payload, TimeSpan cueStart, TimeSpan cueEnd)
        {
            var words = new List<WordCue>();

            // Split the payload on inline timestamps. Preserving the capture groups gives us
            // an alternating [text, timestamp, text, timestamp, ...] token stream (WebVTT's
            // cue-text grammar). Between timestamp T and the next timestamp T', every word
            // belongs to T. A word before the first stamp has no explicit cue time.
            var timestampMatches = InlineTimestampRegex.Matches(payload);
            // Regex.Split includes captured groups in its output, so each stamp appears as its own
            // bare "HH:MM:SS.mmm" token between the text tokens.
            string[] tokens = InlineTimestampRegex.Split(payload);
            var stamps = new List<TimeSpan>(timestampMatches.Count);
            foreach (Match m in timestampMatches)
                stamps.Add(ParseTimestamp(m.Groups[1].Value));

            int stampCursor = 0; // number of timestamps seen so far

            for (int t = 0; t < tokens.Length; t++)
            {
                string token = tokens[t];

                // A text token could only match this if it were exactly a timestamp with no
                // brackets, so matching tokens are taken to be the captured stamps.
                if (TimestampFormatRegex.IsMatch(token))
                {
                    stampCursor++;
                    continue;
                }

                string text = StripVttTags(token).Trim();
                if (string.IsNullOrEmpty(text))
                    continue;

                // The upper bound keeps stamps indexing in range even if a stray text token
                // matched the timestamp pattern and advanced the cursor past the real stamp count.
                if (stampCursor > 0 && stampCursor <= stamps.Count)
                {
                    // Every word in this token ends at the next stamp (or cueEnd). Splitting
                    // the segment equally across words is an approximation.
                    TimeSpan segStart = stamps[stampCursor - 1];
                    // The last stamp's words run to the cue end. Example: stamps 1.0s and 2.0s,
                    // cue end 3.0s, "a b" after the second stamp gives a 2.0–2.5s and b 2.5–3.0s.
                    TimeSpan segEnd = stampCursor < stamps.Count ? stamps[stampCursor] : cueEnd;
                    // Any whitespace separates words, so lines joined with "\n" split here too.
                    var tokWords = text.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
                    // Math.Max keeps the divisor at least 1; tokWords cannot be empty here because
                    // text is non-empty after trimming.
                    var perWord = (segEnd - segStart) / Math.Max(tokWords.Length, 1);
                    for (int i = 0; i < tokWords.Length; i++)
                        words.Add(new WordCue(tokWords[i], segStart + perWord * i, segStart + perWord * (i + 1)));
                }
                else if (stampCursor == 0 && !string.IsNullOrEmpty(text))
                {
                    // No timestamp before these words — spread evenly up to the first stamp or the cue end.
                    TimeSpan end = stamps.Count > 0 ? stamps[0] : cueEnd;
                    // A null separator array splits on any whitespace, so lines joined with "\n"
                    // also separate words here.
                    var tokWords = text.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
                    // Example: cue 10.0s, first stamp 12.0s, "one two three four" gives 0.5s each,
                    // 10.0–10.5, 10.5–11.0 and so on.
                    var perWord = (end - cueStart) / Math.Max(tokWords.Length, 1);
                    for (int i = 0; i < tokWords.Length; i++)
                        words.Add(new WordCue(tokWords[i], cueStart + perWord * i, cueStart + perWord * (i + 1)));
                }
            }

            return words;
        }

        /// <summary>
        /// Remove WebVTT inline markup that doesn't belong in a rendered, display-ready
        /// subtitle string:
        /// - &lt;HH:MM:SS.mmm&gt; inline timestamps (owned by ParseWordCues)
        /// - &lt;c&gt;, &lt;/c&gt;, &lt;b&gt;, &lt;i&gt;, &lt;u&gt; styling tags
        /// - &lt;v Speaker Name&gt; voice tags
        /// - &lt;lang en&gt; language tags
        /// - &lt;c.red&gt; / &lt;v.loud&gt; class-qualified tags
        /// </summary>
        private static string StripVttTags(string text)
        {
            // Timestamps are removed first so the generic tag pattern below only sees element
            // markup.
            text = InlineTimestampRegex.Replace(text, "");
            // HTML-ish element tags. After the timestamp strip above the remaining
            // angle-bracket pairs are element syntax. The regex matches opening,
            // closing and self-closing forms uniformly.
            text = Regex.Replace(text, @"</?[^>]+>", "");
            // The result is trimmed, so a payload of only tags becomes an empty string.
            return text.Trim();
        }

        /// <summary>
        /// Parse a WebVTT timestamp string (HH:MM:SS.mmm) into time values.
        /// </summary>
        private static TimeSpan ParseTimestamp(string timestamp)
        {
            // Input is always HH:MM:SS.mmm from the regexes above, so the split always yields four
            // numeric parts.
            var parts = timestamp.Split(':', '.');
            int hours = int.Parse(parts[0]);
            int minutes = int.Parse(parts[1]);
            int seconds = int.Parse(parts[2]);
            int milliseconds = int.Parse(parts[3]);
            
            // The days argument is 0; hours above 23 still carry over correctly into the TimeSpan.
            return new TimeSpan(0, hours, minutes, seconds, milliseconds);
        }
    }
}
