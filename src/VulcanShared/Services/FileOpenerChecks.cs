namespace VulcanShared.Services;

public static class FileOpenerChecks
{
    /// <summary>True for a folder whose entries this account may not list.</summary>
    public static bool IsUnreadableDirectory(string path)
    {
        if (!Directory.Exists(path)) return false;
        try
        {
            using var entries = Directory.EnumerateFileSystemEntries(path).GetEnumerator();
            entries.MoveNext();
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
    }
}
