using ValtaTo.Core.Logger;
using ValtaTo.Core.Resources;
using SubtitlesParser.Classes;
using SubtitlesParser.Classes.Parsers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ValtaTo.Core.Platforms.Shared
{
    /// <summary>
    /// A basic subtitles resource that can be used to load the subtitles from a subtitle file.
    /// </summary>
    public class BasicSubtitlesResource : SubtitlesResource
    {
        private readonly string _path;

        private List<SubtitleItem> _subtitles;

        private bool _loaded;

        private Subtitle? _lastSubtitle;

        public BasicSubtitlesResource(string id, string path) : base(id)
        {
            _path = path;
        }

        public override Subtitle? GetSubtitle(TimeSpan timestamp)
        {
            // The cached subtitle is returned without loading the file, so a hit never touches
            // _subtitles; both ends of the range are inclusive.
            if (_lastSubtitle != null)
            {
                // check if the timestamp is still within the last subtitle
                if (timestamp >= _lastSubtitle?.Start && timestamp <= _lastSubtitle?.End)
                {
                    return _lastSubtitle;
                }
            }

            // The file is parsed once, on the first lookup that misses the cache, and kept in
            // memory afterwards.
            if (!_loaded)
                LoadFile();

            // Find the subtitle that is within the timestamp
            SubtitleItem? subtitle = _subtitles.Find(x => timestamp.TotalMilliseconds >= x.StartTime && timestamp.TotalMilliseconds <= x.EndTime);

            if (subtitle == null)
                return null;

            // Multi-line items become one string with "\n" between lines.
            Subtitle result = new Subtitle(string.Join("\n", subtitle.Lines), TimeSpan.FromMilliseconds(subtitle.StartTime), TimeSpan.FromMilliseconds(subtitle.EndTime));
            _lastSubtitle = result;
            return result;
        }

        private void LoadFile()
        {
            SubParser parser = new();

            using (var fileStream = File.OpenRead(_path))
            {
                _subtitles = parser.ParseStream(fileStream);
            }

            _loaded = true;
        }
    }
}
