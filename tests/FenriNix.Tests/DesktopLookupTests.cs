/*
 * Checks, on a running X display, that WindowFinder finds a freshly started xterm by part of its
 * title and reports its token and size. It also checks that OffscreenPreviewWindow creates a
 * mapped, off-screen window that is gone once disposed, using xwininfo output to inspect it.
 */
using System.Diagnostics;
using Xunit;

namespace FenriNix.Tests;

/// <summary>
/// The recorder's window lookups and preview window on the X display, through the Windows
/// desktop stand-in (stubs/win32 on LD_LIBRARY_PATH, under Xvfb).
/// </summary>
public class DesktopLookupTests
{
    [Fact]
    public void FindsAnXWindowByTitle()
    {
        // A GUID suffix makes the title unique, so the lookup cannot match another window.
        string title = "Lookup " + Guid.NewGuid().ToString("N");
        using Process xterm = Process.Start("xterm", new[] { "-T", title })!;
        try
        {
            WindowFinder.CapturedWindow? window = null;
            // Polls up to 50 times, 100 ms apart (about 5 s), while the xterm maps; an
            // ArgumentException from FindByTitle counts as not found yet.
            for (int i = 0; i < 50 && window == null; i++)
            {
                // The search text is the first 20 characters lowercased, so matching must work on
                // part of the title regardless of case.
                try { window = WindowFinder.FindByTitle(title.Substring(0, 20).ToLowerInvariant(), false); }
                catch (ArgumentException) { Thread.Sleep(100); }
            }

            Assert.NotNull(window);
            Assert.Equal($"{title}:XTerm:xterm.exe", window.ToObsToken());
            Assert.True(window.Width > 0 && window.Height > 0);
        }
        finally
        {
            xterm.Kill();
        }
    }

    [Fact]
    public void PreviewWindowIsMappedOffScreenUntilDisposed()
    {
        OffscreenPreviewWindow preview = new OffscreenPreviewWindow(320, 180);
        // The window is inspected before Dispose; querying the same handle afterwards must give an
        // X Error, which shows the window was destroyed.
        string shown = XWinInfo(preview.Handle);
        preview.Dispose();

        Assert.Contains($"\"{preview.Title}\"", shown);
        Assert.Contains("Width: 320", shown);
        Assert.Contains("Height: 180", shown);
        Assert.Contains("Map State: IsViewable", shown);
        // A negative absolute X places the window left of the visible screen.
        Assert.Contains("Absolute upper-left X:  -", shown);
        Assert.Contains("X Error", XWinInfo(preview.Handle));
    }

    private static string XWinInfo(IntPtr window)
    {
        var (_, stdout, stderr) = RecordingEndToEndTests.Capture("xwininfo", "-id", window.ToString());
        return stdout + stderr;
    }
}
