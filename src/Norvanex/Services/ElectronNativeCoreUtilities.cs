using System;
using System.IO;
using System.Threading.Tasks;
using ElectronNET.API;
using TheBrain.Client;
using TheBrain.Core;
using TheBrain.Core.FileSystem;
using TheBrain.Sys.Logging;
using Venus;

namespace Norvanex.Services;

/// <summary>
/// Electron/desktop implementation of the cross-platform <see cref="INativeClientUtilities"/>
/// and <see cref="INativeCoreUtilities"/> interfaces. <see cref="MoveToOsTrashAsync"/>
/// routes through <c>shell.trashItem</c> so deletes land in the user's OS Trash
/// instead of being permanent.
/// </summary>
public class ElectronNativeCoreUtilities : INativeCoreUtilities, INativeClientUtilities
{
    private static readonly ILogger logger = LogManager.GetLogger("Norvanex.Services.ElectronNativeCoreUtilities");

    /// <summary>
    /// Permanent and recursive. Returns false when the directory is missing. Delete errors, such as
    /// read-only files, propagate to the caller.
    /// </summary>
    public bool RecycleDirectory(string path)
    {
        // Permanent delete. User-initiated deletes that should land in the OS Trash
        // go through MoveToOsTrashAsync below.
        if (Directory.Exists(path))
        {
            Directory.Delete(path, recursive: true);
            return true;
        }
        return false;
    }

    /// <inheritdoc/>
    public async Task<bool> MoveToOsTrashAsync(string path)
    {
        // A missing path returns false without calling the shell.
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            return false;
        }

        try
        {
            // The shell's own false result is passed through. Exceptions are logged and turned
            // into false.
            var trashed = await Electron.Shell.TrashItemAsync(path);
            return trashed;
        }
        catch (Exception ex)
        {
            logger.Warn(LogMessage.Create($"shell.trashItem failed for [{path}]: {ex}"));
            return false;
        }
    }

    public void LockReadOnlyFolder(string folder, bool locked)
    {
        // Locking is a no-op; unlocking clears any read-only attributes so a later
        // RecycleDirectory call has write permission.
        if (!locked)
        {
            FileManager.ClearReadOnlyAttributes(folder);
        }
    }

    public long GetFreeSpace(string path)
    {
        // Best-effort: returns 0 if the drive of the path can't be queried.
        try
        {
            // A null root falls back to the path itself. Any failure, such as an invalid path or
            // an unready drive, yields 0.
            var drive = new DriveInfo(Path.GetPathRoot(path) ?? path);
            return drive.AvailableFreeSpace;
        }
        catch
        {
            return 0;
        }
    }

    public string GetByteSizeString(long numberOfBytes)
    {
        return TheBrain.Core.CoreUtilities.GetByteSizeString1000(numberOfBytes);
    }

    public bool IsRemotePath(string path)
    {
        // Every path is treated as local.
        return false;
    }

    public void SetIdleTimerDisabled(bool disableIdleTimer)
    {
        // Nothing to disable on desktop.
    }

    public bool IsNarrowDevice => false;
}
