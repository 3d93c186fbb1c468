namespace VulcanShared.Services;

/// <summary>Opening, showing and moving files and folders with the OS's own tools.</summary>
public interface IFileOpener
{
    Task<FileOpenResult> OpenFileAsync(string path);
    Task<FileOpenResult> ShowFileInFolderAsync(string path);
    Task ShowFilePropertiesAsync(string path);
    Task CopyFileToClipboardAsync(string path);
    Task CopyFolderToClipboardAsync(string path);
    Task CutFileToClipboardAsync(string path);
    Task CutFolderToClipboardAsync(string path);
    Task<string> PickFolderAsync(string? initialPath = null);
    Task<bool> MoveFileAsync(string sourcePath, string destinationPath);
    Task<bool> MoveFolderAsync(string sourcePath, string destinationPath);
    Task<bool> CopyFileAsync(string sourcePath, string destinationPath);
    Task<bool> CopyFolderAsync(string sourcePath, string destinationPath);
}

public enum FileOpenResult
{
    Succeeded,
    NotFound,
    AccessDenied,
    Failed,
    Ok = Succeeded
}
