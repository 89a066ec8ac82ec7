namespace ValtaTo.Command.Loaders;

/// <summary>
/// One folder under the system temporary path for the whole run, created on first use and
/// removed with everything in it by ClearTemporaryFiles.
/// </summary>
public static class TemporaryFolder
{
    private static string? _folder;

    public static string GetTemporaryFolder()
    {
        if (_folder == null)
        {
            _folder = Path.Combine(Path.GetTempPath(), "render-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_folder);
        }

        return _folder;
    }

    public static void ClearTemporaryFiles()
    {
        if (_folder != null && Directory.Exists(_folder))
        {
            Directory.Delete(_folder, true);
        }

        _folder = null;
    }
}
