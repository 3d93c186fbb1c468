/*
 * Implements the file-opening service for Windows, splitting the work between Electron (opening a
 * path, the folder picker), Explorer and the shell (show in folder, Properties) and raw Win32
 * clipboard calls for copy and cut. Copy and cut both go through SetPathToClipboardAsync, which
 * runs SetFileToClipboard on a new STA thread and hands the outcome back through a task.
 * SetFileToClipboard builds a CF_HDROP block and gives it to the clipboard, then adds a "Preferred
 * DropEffect" value while the clipboard is still open, so a paste knows to copy or to move. The
 * move and copy methods run System.IO calls on the thread pool and report failure as false instead
 * of throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using ElectronNET.API;
using ElectronNET.API.Entities;
using VulcanShared.Services;

namespace Norvanex.Services;

public class WindowsFileOpener : IFileOpener
{
    private static readonly TheBrain.Sys.Logging.ILogger Logger = TheBrain.Sys.Logging.LogManager.GetLogger("Norvanex.Services.WindowsFileOpener");

    // Clipboard constants for CF_HDROP format
    private const uint CF_HDROP = 15;
    /// <summary>
    /// Must match the Win32 DROPFILES header. The bool fields marshal as 4-byte BOOLs by default,
    /// so the struct is 20 bytes, and that size is also the pFiles offset where the path list
    /// starts.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DROPFILES
    {
        public uint pFiles;
        public int pt_x;
        public int pt_y;
        public bool fNC;
        public bool fWide;
    }
    /// <summary>
    /// Moveable, zero-filled memory is the kind of handle SetClipboardData takes ownership of.
    /// </summary>
    private const uint GMEM_MOVEABLE = 0x0002;
    private const uint GMEM_ZEROINIT = 0x0040;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(IntPtr hWndNewOwner);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool EmptyClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetClipboardData(uint uFormat, IntPtr hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalAlloc(uint uFlags, UIntPtr dwBytes);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalLock(IntPtr hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalUnlock(IntPtr hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalFree(IntPtr hMem);

    /// <summary>
    /// Returns 0 on failure, which SetPreferredDropEffect treats as "skip the hint".
    /// </summary>
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint RegisterClipboardFormatW([MarshalAs(UnmanagedType.LPWStr)] string lpszFormat);

    // ShellExecuteEx constants and structure for showing File Explorer's native Properties dialog
    private const uint SEE_MASK_INVOKEIDLIST = 0x0000000C;

    [DllImport("shell32.dll", CharSet = CharSet.Auto)]
    private static extern bool ShellExecuteEx(ref SHELLEXECUTEINFO lpExecInfo);

    /// <summary>
    /// cbSize must be set to the marshalled size of this struct before the call. CharSet.Auto
    /// marshals the strings as UTF-16 on current .NET.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct SHELLEXECUTEINFO
    {
        public int cbSize;
        public uint fMask;
        public IntPtr hwnd;
        [MarshalAs(UnmanagedType.LPTStr)] public string lpVerb;
        [MarshalAs(UnmanagedType.LPTStr)] public string lpFile;
        [MarshalAs(UnmanagedType.LPTStr)] public string lpParameters;
        [MarshalAs(UnmanagedType.LPTStr)] public string lpDirectory;
        public int nShow;
        public IntPtr hInstApp;
        public IntPtr lpIDList;
        [MarshalAs(UnmanagedType.LPTStr)] public string lpClass;
        public IntPtr hkeyClass;
        public uint dwHotKey;
        public IntPtr hIcon;
        public IntPtr hProcess;
    }

    /// <summary>
    /// Opens a file or folder with the platform's default application. Electron's shell.openPath does the
    /// ShellExecute-style lookup (file association for files, the file manager for folders).
    /// </summary>
    public async Task<FileOpenResult> OpenFileAsync(string path)
    {
        // Either a file or a folder is accepted; only a path that is neither is NotFound.
        if (!File.Exists(path) && !Directory.Exists(path))
            return FileOpenResult.NotFound;

        // A folder the account can't list is refused before it is handed to the shell.
        if (FileOpenerChecks.IsUnreadableDirectory(path))
            return FileOpenResult.AccessDenied;

        try
        {
            // OpenPathAsync reports failure as a non-empty error string rather than by throwing,
            // so both paths below end in Failed.
            var error = await Electron.Shell.OpenPathAsync(path);
            if (!string.IsNullOrEmpty(error))
            {
                Logger.Error(TheBrain.Sys.Logging.LogMessage.Create($"Failed to open {path}: {error}"));
                return FileOpenResult.Failed;
            }
            return FileOpenResult.Succeeded;
        }
        catch (Exception ex)
        {
            Logger.Error(TheBrain.Sys.Logging.LogMessage.Create($"Failed to open {path}: {ex.Message}"));
            return FileOpenResult.Failed;
        }
    }

    public Task<FileOpenResult> ShowFileInFolderAsync(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path))
            return Task.FromResult(FileOpenResult.NotFound);

        try
        {
            // Explorer's "/select," switch opens the parent folder with the item highlighted. The
            // full path is quoted so spaces survive. Success means only that the process started.
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"/select,\"{Path.GetFullPath(path)}\"",
                UseShellExecute = true
            });
            return Task.FromResult(FileOpenResult.Succeeded);
        }
        catch (Exception ex)
        {
            Logger.Error(TheBrain.Sys.Logging.LogMessage.Create($"Failed to show {path} in folder: {ex.Message}"));
            return Task.FromResult(FileOpenResult.Failed);
        }
    }

    public Task ShowFilePropertiesAsync(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            Logger.Error(TheBrain.Sys.Logging.LogMessage.Create($"Cannot show properties for non-existent path: {path}"));
            return Task.CompletedTask;
        }

        try
        {
            // Use ShellExecuteEx with the "properties" verb to show File Explorer's native Properties dialog.
            var sei = new SHELLEXECUTEINFO
            {
                cbSize = Marshal.SizeOf<SHELLEXECUTEINFO>(),
                lpVerb = "properties",
                lpFile = path,
                nShow = 1, // SW_SHOWNORMAL
                fMask = SEE_MASK_INVOKEIDLIST // Required to show properties dialog
            };

            // The shell's result is discarded, so a dialog that fails to open is neither logged
            // nor reported. The returned task is already complete.
            _ = ShellExecuteEx(ref sei);
        }
        catch (Exception ex)
        {
            Logger.Error(TheBrain.Sys.Logging.LogMessage.Create($"Failed to show properties for {path}: {ex.Message}"));
        }

        return Task.CompletedTask;
    }

    public async Task CopyFileToClipboardAsync(string path)
    {
        // Unlike OpenFileAsync, the copy and cut entry points check for the specific kind of path,
        // so a folder passed here is logged and ignored.
        if (!File.Exists(path))
        {
            Logger.Error(TheBrain.Sys.Logging.LogMessage.Create($"Cannot copy non-existent file to clipboard: {path}"));
            return;
        }

        await SetPathToClipboardAsync(path);
    }

    public async Task CopyFolderToClipboardAsync(string path)
    {
        if (!Directory.Exists(path))
        {
            Logger.Error(TheBrain.Sys.Logging.LogMessage.Create($"Cannot copy non-existent folder to clipboard: {path}"));
            return;
        }

        await SetPathToClipboardAsync(path);
    }

    public async Task CutFileToClipboardAsync(string path)
    {
        if (!File.Exists(path))
        {
            Logger.Error(TheBrain.Sys.Logging.LogMessage.Create($"Cannot cut non-existent file to clipboard: {path}"));
            return;
        }

        // isCut changes only the drop-effect hint; the CF_HDROP payload is the same as for a copy.
        await SetPathToClipboardAsync(path, isCut: true);
    }

    public async Task CutFolderToClipboardAsync(string path)
    {
        if (!Directory.Exists(path))
        {
            Logger.Error(TheBrain.Sys.Logging.LogMessage.Create($"Cannot cut non-existent folder to clipboard: {path}"));
            return;
        }

        await SetPathToClipboardAsync(path, isCut: true);
    }

    private Task SetPathToClipboardAsync(string path, bool isCut = false)
    {
        // Completed from the clipboard thread, so an exception in SetFileToClipboard reaches the
        // awaiting caller as a faulted task after being logged.
        var tcs = new TaskCompletionSource<bool>();

        var thread = new Thread(() =>
        {
            try
            {
                SetFileToClipboard(path, isCut);
                tcs.SetResult(true);
            }
            catch (Exception ex)
            {
                Logger.Error(TheBrain.Sys.Logging.LogMessage.Create($"Failed to set clipboard: {ex.Message}"));
                tcs.SetException(ex);
            }
        });
        // The clipboard work runs on its own thread set to the single-threaded apartment before
        // Start, since the apartment can't be changed once the thread is running.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();

        return tcs.Task;
    }

    private static void SetFileToClipboard(string path, bool isCut)
    {
        var fullPath = Path.GetFullPath(path);
        // CF_HDROP expects a list of UTF-16 paths that ends with an empty string. With one path
        // that means two terminators: "C:\a.txt" is 8 chars plus 2 nulls, giving 20 bytes.
        var pathBytes = System.Text.Encoding.Unicode.GetBytes(fullPath + "\0\0");

        // DROPFILES header size as marshalled; the double-null-terminated path list follows it directly.
        var dropfilesSize = Marshal.SizeOf<DROPFILES>();
        // For the example above, 20 header bytes plus 20 path bytes gives a 40-byte block.
        var dataSize = dropfilesSize + pathBytes.Length;

        var hMem = GlobalAlloc(GMEM_MOVEABLE | GMEM_ZEROINIT, (UIntPtr)dataSize);
        if (hMem == IntPtr.Zero)
        {
            throw new InvalidOperationException("Failed to allocate global memory for clipboard");
        }

        try
        {
            var ptr = GlobalLock(hMem);
            if (ptr == IntPtr.Zero)
            {
                throw new InvalidOperationException("Failed to lock global memory");
            }

            try
            {
                // Write DROPFILES structure
                var dropFiles = new DROPFILES
                {
                    pFiles = (uint)dropfilesSize,
                    fWide = true
                };

                // The header goes at the start of the block. fDeleteOld is false because the fresh
                // block holds no earlier structure to free. pt_x, pt_y and fNC stay zero from the
                // initializer.
                Marshal.StructureToPtr(dropFiles, ptr, false);

                // Write file paths after the structure
                Marshal.Copy(pathBytes, 0, ptr + dropfilesSize, pathBytes.Length);
            }
            finally
            {
                // The block must be unlocked before the clipboard takes it, and this happens even
                // if writing throws.
                GlobalUnlock(hMem);
            }

            // A null owner ties the clipboard to no window. EmptyClipboard must follow a
            // successful open before new data can be set.
            if (!OpenClipboard(IntPtr.Zero))
            {
                throw new InvalidOperationException("Failed to open clipboard");
            }

            try
            {
                if (!EmptyClipboard())
                {
                    throw new InvalidOperationException("Failed to empty clipboard");
                }

                if (SetClipboardData(CF_HDROP, hMem) == IntPtr.Zero)
                {
                    throw new InvalidOperationException("Failed to set clipboard data");
                }

                // Ownership transferred to clipboard; don't free hMem below
                hMem = IntPtr.Zero;

                // Cut = "Move", Copy = "Copy" — there's no separate cut format on Windows, the move is
                // just a flag the paste side reads before doing the actual move.
                SetPreferredDropEffect(isCut ? DROPEFFECT_MOVE : DROPEFFECT_COPY);
            }
            finally
            {
                // The drop-effect hint is written inside this block because SetClipboardData works
                // only while the clipboard is open.
                CloseClipboard();
            }
        }
        finally
        {
            // Reached with a live handle only when a step before SetClipboardData's success threw,
            // so memory is freed only if the clipboard never owned it.
            if (hMem != IntPtr.Zero)
                GlobalFree(hMem);
        }
    }

    // DROPEFFECT values for the "Preferred DropEffect" hint that Explorer/Shell paste consult: MOVE makes
    // a paste actually move the source instead of leaving a copy behind.
    private const uint DROPEFFECT_COPY = 1;
    private const uint DROPEFFECT_MOVE = 2;

    private static void SetPreferredDropEffect(uint dropEffect)
    {
        // Best-effort side channel: the CF_HDROP payload is what actual file managers read, so a failure
        // here just means paste-as-copy.
        var formatId = RegisterClipboardFormatW("Preferred DropEffect");
        if (formatId == 0) return;

        // Holds a single 32-bit DROPEFFECT value.
        var hEffect = GlobalAlloc(GMEM_MOVEABLE | GMEM_ZEROINIT, (UIntPtr)sizeof(uint));
        if (hEffect == IntPtr.Zero) return;

        var ptr = GlobalLock(hEffect);
        if (ptr != IntPtr.Zero)
        {
            Marshal.WriteInt32(ptr, (int)dropEffect);
            GlobalUnlock(hEffect);
            // Clipboard takes ownership on success; only free ourselves if SetClipboardData failed.
            if (SetClipboardData(formatId, hEffect) != IntPtr.Zero)
                hEffect = IntPtr.Zero;
        }

        // Also frees the block when GlobalLock failed, so no path through this method leaks the
        // allocation.
        if (hEffect != IntPtr.Zero)
            GlobalFree(hEffect);
    }

    public async Task<string> PickFolderAsync(string? initialPath = null)
    {
        // Without a parent window no dialog is shown, and the empty string doubles as the
        // "cancelled" answer.
        var window = await ElectronWindowManager.GetDialogParentWindowAsync();
        if (window == null)
        {
            return string.Empty;
        }

        var options = new OpenDialogOptions
        {
            Properties = new[] { OpenDialogProperty.openDirectory },
            DefaultPath = initialPath
        };

        var result = await Electron.Dialog.ShowOpenDialogAsync(window, options);
        // Only the first selected folder is returned. A cancelled dialog gives null or an empty
        // array, and both become an empty string.
        return result?.FirstOrDefault() ?? string.Empty;
    }

    public async Task<bool> MoveFileAsync(string sourcePath, string destinationPath)
    {
        try
        {
            // The two-argument File.Move does not overwrite, so an existing destination throws and
            // comes back as false.
            await Task.Run(() => File.Move(sourcePath, destinationPath));
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error(TheBrain.Sys.Logging.LogMessage.Create($"Failed to move file: {ex.Message}"));
            return false;
        }
    }

    public async Task<bool> MoveFolderAsync(string sourcePath, string destinationPath)
    {
        try
        {
            await Task.Run(() => Directory.Move(sourcePath, destinationPath));
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error(TheBrain.Sys.Logging.LogMessage.Create($"Failed to move folder: {ex.Message}"));
            return false;
        }
    }

    public async Task<bool> CopyFileAsync(string sourcePath, string destinationPath)
    {
        try
        {
            // Unlike the move methods, an existing destination file is replaced.
            await Task.Run(() => File.Copy(sourcePath, destinationPath, overwrite: true));
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error(TheBrain.Sys.Logging.LogMessage.Create($"Failed to copy file: {ex.Message}"));
            return false;
        }
    }

    public async Task<bool> CopyFolderAsync(string sourcePath, string destinationPath)
    {
        try
        {
            // On failure, whatever CopyDirectory copied before the exception stays at the
            // destination.
            await Task.Run(() => CopyDirectory(sourcePath, destinationPath));
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error(TheBrain.Sys.Logging.LogMessage.Create($"Failed to copy folder: {ex.Message}"));
            return false;
        }
    }

    /// <summary>
    /// Recursively merges sourceDir into destDir. The destination is created if missing, and
    /// same-named files in it are overwritten while other files are left alone.
    /// </summary>
    private static void CopyDirectory(string sourceDir, string destDir)
    {
        Directory.CreateDirectory(destDir);
        
        foreach (var file in Directory.GetFiles(sourceDir))
        {
            var destFile = Path.Combine(destDir, Path.GetFileName(file));
            File.Copy(file, destFile, overwrite: true);
        }
        
        foreach (var dir in Directory.GetDirectories(sourceDir))
        {
            var destSubDir = Path.Combine(destDir, Path.GetFileName(dir));
            // Each subfolder keeps its own name under the destination, so "src\img\a.png" lands at
            // "dest\img\a.png".
            CopyDirectory(dir, destSubDir);
        }
    }
}
