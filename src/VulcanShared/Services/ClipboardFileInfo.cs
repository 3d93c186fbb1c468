namespace VulcanShared.Services;

/// <summary>A file or folder path found on the clipboard.</summary>
public record ClipboardFileInfo(string Path, bool IsDirectory);
