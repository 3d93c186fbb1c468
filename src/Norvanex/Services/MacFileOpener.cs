using System.Text;
using VulcanShared.Services;

namespace Norvanex.Services;

/// <summary>
/// macOS file actions: as on Linux through Electron's shell, with Finder showing the item (open -R) and its Get Info
/// window, and the file URL on the pasteboard (Finder has no cut: a cut is a copy).
/// </summary>
public class MacFileOpener(INativeClipboard clipboard) : LinuxFileOpener(clipboard)
{
    public override Task<FileOpenResult> ShowFileInFolderAsync(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path)) return Task.FromResult(FileOpenResult.NotFound);
        Run("open", "-R", Path.GetFullPath(path));
        return Task.FromResult(FileOpenResult.Succeeded);
    }

    public override Task ShowFilePropertiesAsync(string path)
    {
        var file = Path.GetFullPath(path).Replace("\\", "\\\\").Replace("\"", "\\\"");
        Run("osascript", "-e", $"tell application \"Finder\" to open information window of (POSIX file \"{file}\" as alias)",
            "-e", "tell application \"Finder\" to activate");
        return Task.CompletedTask;
    }

    protected override bool SetPathToClipboard(string path, bool isCut) =>
        Clipboard.SetData("public.file-url", Encoding.UTF8.GetBytes(new Uri(Path.GetFullPath(path)).AbsoluteUri));
}
