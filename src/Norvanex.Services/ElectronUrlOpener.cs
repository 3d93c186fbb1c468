/*
 * Opens links in the system's default handler through Electron's shell, serving as both URL opener
 * and browser launcher. Blank input is ignored. Only the string OpenAsync reports failure,
 * returning false when the shell call throws.
 */
using ElectronNET.API;
using ElectronNET.API.Entities;
using System;
using System.Threading.Tasks;
using VulcanShared.Services;
using Deku.Services.Platform;

namespace Norvanex.Services;

/// <summary>
/// Electron specific implementation for opening links in the external browser
/// </summary>
public class ElectronUrlOpener : IUrlOpener, IBrowserLauncher
{
    public async Task OpenUrlAsync(string url, bool useSameTarget = false)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        // Unlike OpenAsync, a failure from the shell propagates to the caller.
        await Electron.Shell.OpenExternalAsync(url);
    }

    public async Task<bool> OpenAsync(Uri uri)
    {
        // Gives the same result as the string overload, because the two negations cancel out.
        var result = !await OpenAsync(uri.ToString());
        return !result;
    }

    public async Task<bool> OpenAsync(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        try
        {
            await Electron.Shell.OpenExternalAsync(url);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
