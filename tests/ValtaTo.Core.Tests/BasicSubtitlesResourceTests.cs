/*
 * Checks SubRip parsing through BasicSubtitlesResource. Each test writes a temporary .srt file,
 * looks cues up by time, then deletes the file. One test checks the cue windows and multi-line
 * text, and the other checks that non-SubRip text is rejected.
 */
using System.Text;
using ValtaTo.Core.Platforms.Shared;
using Xunit;

namespace ValtaTo.Core.Tests;

public class BasicSubtitlesResourceTests
{
    private static string WriteTemp(string text)
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".srt");
        // UTF8Encoding(true) writes a byte order mark, so the reader must skip it before the first
        // cue number.
        File.WriteAllText(path, text, new UTF8Encoding(true));
        return path;
    }

    [Fact]
    public void GetSubtitle_ShowsEachSrtCueOnlyBetweenItsStartAndEnd()
    {
        // The file uses CRLF line endings, and its second cue has two text lines.
        string path = WriteTemp("1\r\n00:00:01,000 --> 00:00:02,500\r\nFirst cue\r\n\r\n2\r\n00:00:03,000 --> 00:00:04,000\r\nTop line\r\nBottom line\r\n");
        var resource = new BasicSubtitlesResource("subs", path);

        Assert.Null(resource.GetSubtitle(TimeSpan.FromMilliseconds(500)));
        Assert.Equal("First cue", resource.GetSubtitle(TimeSpan.FromMilliseconds(1000))?.Text);
        // Both ends of a cue's window are inclusive: 1000 ms and 2500 ms both show the first cue.
        Assert.Equal("First cue", resource.GetSubtitle(TimeSpan.FromMilliseconds(2500))?.Text);
        Assert.Null(resource.GetSubtitle(TimeSpan.FromMilliseconds(2700)));
        var second = resource.GetSubtitle(TimeSpan.FromMilliseconds(3500));
        // The cue's CRLF-separated lines come back joined by a single \n.
        Assert.Equal("Top line\nBottom line", second?.Text);
        Assert.Equal(TimeSpan.FromSeconds(4), second?.End);
        Assert.Null(resource.GetSubtitle(TimeSpan.FromMilliseconds(4100)));
        File.Delete(path);
    }

    [Fact]
    public void GetSubtitle_FileThatIsNotSubRipFails()
    {
        string path = WriteTemp("just some text\nwithout timings\n");
        var resource = new BasicSubtitlesResource("subs", path);

        // The constructor does not throw; the format error only surfaces on the first lookup.
        var error = Assert.Throws<FormatException>(() => resource.GetSubtitle(TimeSpan.Zero));
        Assert.Contains("SubRip", error.Message);
        File.Delete(path);
    }
}
