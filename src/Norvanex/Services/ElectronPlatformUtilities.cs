using ElectronNET.API;
using ElectronNET.API.Entities;
using Microsoft.Maui.Storage;
using VulcanShared;

namespace Norvanex.Services;

/// <summary>
/// Utilities for electron desktop apps
/// </summary>
public class ElectronPlatformUtilities : IPlatformUtilities
{
    /// <summary>
    /// Pick a file, multiple files, or a folder (cross platform)
    /// </summary>
    public async Task<string[]> HandleOpenFileFolderPickerAsync(PickOptions pickOptions, bool isFolderUpload, bool allowMultiple)
    {
        var mainWindow = await ElectronWindowManager.GetDialogParentWindowAsync();
        if (mainWindow == null)
            return [];

        var propertries = new List<OpenDialogProperty>();
        if (isFolderUpload)
        {
            propertries.Add(OpenDialogProperty.openDirectory);
        }
        else
        {
            propertries.Add(OpenDialogProperty.openFile);
        }

        if (allowMultiple)
        {
            propertries.Add(OpenDialogProperty.multiSelections);
        }

        var options = new OpenDialogOptions
        {
            Properties = propertries.ToArray(),
        };

        var result = await Electron.Dialog.ShowOpenDialogAsync(mainWindow, options);
        return result ?? [];
    }

    /// <summary>
    /// Camera open photo picker; no photo support in desktop, return false
    /// </summary>
    public Task<Tuple<string, bool>> OpenPhotoPickerAsync()
    {
        return Task.FromResult(Tuple.Create(string.Empty, false));
    }

    /// <summary>
    /// Camera can take a photo; no photo support in desktop, return false
    /// </summary>
    public Task<Tuple<string, bool>> TakePhotoAsync()
    {
        return Task.FromResult(Tuple.Create(string.Empty, false));
    }

    /// <summary>
    /// Creates a symlink using .NET File.CreateSymbolicLink.
    /// Returns false if the link could not be created.
    /// </summary>
    public bool CreateSymbolicLink(string atPath, string destinationPath)
    {
        try
        {
            // Create symlink atPath pointing to destinationPath
            File.CreateSymbolicLink(atPath, destinationPath);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Resolves a symlink by reading its target via FileSystemInfo.LinkTarget.
    /// If not a symlink, returns the original path unchanged.
    /// </summary>
    public string ResolveSymbolicLink(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // LinkTarget is null if not a symlink
            if (info.LinkTarget != null)
                return info.LinkTarget;
            return path;
        }
        catch
        {
            return path; // not a symlink or resolution failed
        }
    }
}
