using System.Diagnostics;
using System.Text;
using ElectronNET.API;
using ElectronNET.API.Entities;
using TheBrain.Sys.Logging;
using VulcanShared.Services;

namespace Norvanex.Services;

/// <summary>
/// Linux file actions: opening and showing through Electron's shell (the xdg-open lookup: the default app for a
/// file, the file manager for a folder), Properties through the freedesktop file manager interface, and copy and
/// cut kept on the clipboard the way the file managers keep them (x-special/gnome-copied-files).
/// </summary>
public class LinuxFileOpener(INativeClipboard clipboard) : IFileOpener
{
    private static readonly ILogger logger = LogManager.GetLogger("Norvanex.Services.LinuxFileOpener");

    protected INativeClipboard Clipboard { get; } = clipboard;

    private static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);

    public async Task<FileOpenResult> OpenFileAsync(string path)
    {
        if (!Exists(path)) return FileOpenResult.NotFound;
        if (FileOpenerChecks.IsUnreadableDirectory(path)) return FileOpenResult.AccessDenied;
        return await OpenPathAsync(path);
    }

    /// <summary>Opens the folder that holds the file or folder.</summary>
    public virtual async Task<FileOpenResult> ShowFileInFolderAsync(string path)
    {
        if (!Exists(path)) return FileOpenResult.NotFound;
        return await OpenPathAsync(Path.GetDirectoryName(Path.GetFullPath(path).TrimEnd('/')) ?? "/");
    }

    public virtual Task ShowFilePropertiesAsync(string path)
    {
        if (Exists(path))
            Run("gdbus", "call", "--session", "--dest", "org.freedesktop.FileManager1", "--object-path", "/org/freedesktop/FileManager1",
                "--method", "org.freedesktop.FileManager1.ShowItemProperties", $"['{new Uri(Path.GetFullPath(path)).AbsoluteUri}']", "");
        return Task.CompletedTask;
    }

    public Task CopyFileToClipboardAsync(string path) => ToClipboard(path, File.Exists(path), isCut: false);
    public Task CopyFolderToClipboardAsync(string path) => ToClipboard(path, Directory.Exists(path), isCut: false);
    public Task CutFileToClipboardAsync(string path) => ToClipboard(path, File.Exists(path), isCut: true);
    public Task CutFolderToClipboardAsync(string path) => ToClipboard(path, Directory.Exists(path), isCut: true);

    public async Task<string> PickFolderAsync(string? initialPath = null)
    {
        var window = await ElectronWindowManager.GetDialogParentWindowAsync();
        if (window == null) return string.Empty;
        var options = new OpenDialogOptions { Properties = [OpenDialogProperty.openDirectory], DefaultPath = initialPath };
        var result = await Electron.Dialog.ShowOpenDialogAsync(window, options);
        return result?.FirstOrDefault() ?? string.Empty;
    }

    public Task<bool> MoveFileAsync(string sourcePath, string destinationPath) => Try("move file", () => File.Move(sourcePath, destinationPath));
    public Task<bool> MoveFolderAsync(string sourcePath, string destinationPath) => Try("move folder", () => Directory.Move(sourcePath, destinationPath));
    public Task<bool> CopyFileAsync(string sourcePath, string destinationPath) => Try("copy file", () => File.Copy(sourcePath, destinationPath, overwrite: true));
    public Task<bool> CopyFolderAsync(string sourcePath, string destinationPath) => Try("copy folder", () => CopyDirectory(sourcePath, destinationPath));

    /// <summary>Puts the path on the clipboard as the OS's file managers paste it.</summary>
    protected virtual bool SetPathToClipboard(string path, bool isCut)
    {
        var data = Encoding.UTF8.GetBytes((isCut ? "cut" : "copy") + "\n" + new Uri(Path.GetFullPath(path)).AbsoluteUri);
        return Clipboard.SetAllFormats(path, string.Empty, "x-special/gnome-copied-files", data);
    }

    protected static void Run(string program, params string[] arguments)
    {
        try
        {
            var start = new ProcessStartInfo(program) { UseShellExecute = false, RedirectStandardError = true };
            foreach (var argument in arguments) start.ArgumentList.Add(argument);
            using var process = Process.Start(start);
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"{program} could not run: {ex.Message}"));
        }
    }

    private static async Task<FileOpenResult> OpenPathAsync(string path)
    {
        try
        {
            var error = await Electron.Shell.OpenPathAsync(path);
            if (string.IsNullOrEmpty(error)) return FileOpenResult.Succeeded;
            logger.Error(LogMessage.Create($"Failed to open {path}: {error}"));
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Failed to open {path}: {ex.Message}"));
        }
        return FileOpenResult.Failed;
    }

    private Task ToClipboard(string path, bool exists, bool isCut)
    {
        if (!exists) logger.Error(LogMessage.Create($"Cannot put non-existent {path} on the clipboard"));
        else if (!SetPathToClipboard(path, isCut)) logger.Error(LogMessage.Create($"Failed to put {path} on the clipboard"));
        return Task.CompletedTask;
    }

    private static async Task<bool> Try(string action, Action work)
    {
        try
        {
            await Task.Run(work);
            return true;
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Failed to {action}: {ex.Message}"));
            return false;
        }
    }

    private static void CopyDirectory(string sourceDir, string destDir)
    {
        Directory.CreateDirectory(destDir);
        foreach (var file in Directory.GetFiles(sourceDir))
            File.Copy(file, Path.Combine(destDir, Path.GetFileName(file)), overwrite: true);
        foreach (var dir in Directory.GetDirectories(sourceDir))
            CopyDirectory(dir, Path.Combine(destDir, Path.GetFileName(dir)));
    }
}
