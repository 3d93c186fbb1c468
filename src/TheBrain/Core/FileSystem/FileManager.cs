namespace TheBrain.Core.FileSystem;

public static class FileManager
{
    /// <summary>When the last download of note images began (their files may still be arriving).</summary>
    public static DateTime LastImageDownloadStartTime { get; set; }

    /// <summary>Clears the read-only attribute of a folder and of everything under it.</summary>
    public static void ClearReadOnlyAttributes(string folder)
    {
        if (!Directory.Exists(folder)) return;
        var entries = new DirectoryInfo(folder).EnumerateFileSystemInfos("*", SearchOption.AllDirectories).Prepend(new DirectoryInfo(folder));
        foreach (var entry in entries)
        {
            if (entry.Attributes.HasFlag(FileAttributes.ReadOnly)) entry.Attributes &= ~FileAttributes.ReadOnly;
        }
    }
}
