namespace Keza.View;

/// <summary>A file or folder path on the clipboard.</summary>
public sealed record ClipboardFileInfo(string Path, bool IsDirectory);
