using System.Text.Json;
using TheBrain.Sys.Logging;
using ElectronNET.API;

namespace Norvanex.Services;

public class ElectronTitleBarService
{
    private static readonly ILogger Logger = LogManager.GetLogger("Norvanex.Services.ElectronTitleBarService");

    private class TitleBarResult
    {
        public bool Success { get; set; }
        public string Error { get; set; }
    }

    /// <summary>
    /// Gets the title bar overlay height (in pixels) to use for both Electron and
    /// positioning of the macOS traffic lights (tall=47, default=31).
    /// </summary>
    /// <param name="tallTitleBar">Whether the tall title bar setting is enabled.</param>
    /// <returns>The height in pixels to use.</returns>
    public static int GetOverlayHeight(bool tallTitleBar)
    {
        return tallTitleBar ? 47 : 31;
    }

    /// <summary>
    /// Sets the titleBarOverlay configuration for the window
    /// </summary>
    /// <param name="color">Background color in CSS format (e.g., "#RRGGBBAA")</param>
    /// <param name="symbolColor">Symbol color in CSS format (e.g., "#RRGGBBAA")</param>
    /// <param name="height">Height in integer pixels (0 for operating system default)</param>
    /// <param name="window">The browser window, or null to target the main window</param>
    public async Task SetTitleBarOverlayAsync(string color, string symbolColor, int height, BrowserWindow window = null)
    {
        // Only Windows is handled here
        // Also skip if Electron is unavailable
        if (!OperatingSystem.IsWindows() || ElectronShutdownGuard.IsElectronUnavailable) return;

        // Resolve explicit BrowserWindow to ID so frameless windows can be targeted in the main process
        int windowId = window?.Id ?? ElectronWindowManager.ValidBrowserWindows.FirstOrDefault()?.Id ?? 0;
        var options = JsonSerializer.Serialize(new { windowId, color, symbolColor, height });

        var result = await HostHookHelper.CallAsync<TitleBarResult>("window-setTitleBarOverlay", Logger, options);
        if (result?.Success != true)
        {
            Logger.Warn(LogMessage.Create("Failed to update TitleBarOverlay: " + (result?.Error ?? "Unknown error")));
        }
    }

    /// <summary>
    /// Sets the position of the macOS traffic light (window buttons)
    /// </summary>
    /// <param name="x">X coordinate in pixels for traffic light position</param>
    /// <param name="y">Y coordinate in pixels for traffic light position (macOS only)</param>
    /// <param name="window">The browser window, or null to target the main window</param>
    public async Task SetWindowButtonPositionAsync(int x, int y, BrowserWindow window = null)
    {
        // Only macOS supports this
        // Also skip if Electron is unavailable
        if (!OperatingSystem.IsMacOS() || ElectronShutdownGuard.IsElectronUnavailable) return;

        // Resolve explicit BrowserWindow to ID so frameless windows can be targeted in the main process
        int windowId = window?.Id ?? ElectronWindowManager.ValidBrowserWindows.FirstOrDefault()?.Id ?? 0;
        var options = JsonSerializer.Serialize(new { windowId, x, y });

        var result = await HostHookHelper.CallAsync<TitleBarResult>("window-setWindowButtonPosition", Logger, options);
        if (result?.Success != true)
        {
            Logger.Warn(LogMessage.Create("Failed to update WindowButtonPosition: " + (result?.Error ?? "Unknown error")));
        }
    }
}
