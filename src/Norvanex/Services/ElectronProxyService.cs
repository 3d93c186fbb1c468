/*
 * Sends the proxy settings to the Electron host as JSON over the "proxy-configure" hook call and
 * logs the outcome; every failure is logged rather than thrown. When the proxy is turned off,
 * address, port and credentials are sent as null and authentication as false, so no stored values
 * reach the host. A separate cleanup deletes an old proxy-config.json under the application
 * directory's .electron folder if one is there.
 */
using ElectronNET.API;
using TheBrain.Client;
using TheBrain.Sys.Logging;

namespace Norvanex.Services;

/// <summary>
/// Handles proxy configuration for Electron desktop platforms.
/// Calls Electron.NET IPC to configure session proxy at runtime.
/// </summary>
public static class ElectronProxyService
{
    private static readonly ILogger logger = LogManager.GetLogger("Norvanex.Services.ElectronProxyService");

    /// <summary>
    /// Shape of the host's reply: Success false means the host reported Error, and Applied tells an
    /// applied proxy apart from the system default.
    /// </summary>
    private class ProxyConfigureResult
    {
        public bool Success { get; set; }
        public bool Applied { get; set; }
        public string? Error { get; set; }
    }

    public static async Task ApplyProxyConfigurationAsync(CoreSettings coreSettings)
    {
        try
        {
            bool proxyEnabled = coreSettings.UseProxy;
            string? address = proxyEnabled ? coreSettings.ProxyAddress : null;
            string? port = proxyEnabled ? coreSettings.ProxyPort : null;

            // The anonymous object's property names become the JSON keys the host reads, so
            // renaming one changes the payload.
            string config = System.Text.Json.JsonSerializer.Serialize(new
            {
                enabled = proxyEnabled,
                address,
                port,
                authenticationRequired = proxyEnabled && coreSettings.ProxyAuthenticationRequired,
                username = proxyEnabled ? coreSettings.ProxyUsername : null,
                password = proxyEnabled ? coreSettings.ProxyPassword : null
            });

            var result = await HostHookHelper.CallAsync<ProxyConfigureResult>(
                "proxy-configure", logger, config);

            // A null result is logged as a failed or timed-out call and ends the method.
            if (result == null)
            {
                logger.Warn(LogMessage.Create(
                    "Electron proxy configuration call failed or timed out"));
                return;
            }

            // Success with Applied false is logged as the disabled case that uses the system
            // default.
            if (!result.Success)
            {
                logger.Error(LogMessage.Create(
                    $"Electron proxy configuration failed: {result.Error}"));
            }
            else if (result.Applied)
            {
                logger.Info(LogMessage.Create(
                    $"Electron proxy applied: {address}:{port}"));
            }
            else
            {
                logger.Debug(LogMessage.Create(
                    $"Electron proxy: disabled, using system default"));
            }
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create(
                $"Failed to configure Electron proxy: {ex.Message}"));
        }
    }

    /// <summary>
    /// Cleans up legacy proxy config file from the app directory.
    /// No longer used — config is now passed via Electron IPC.
    /// Keep this cleanup for any leftover files from older versions.
    /// </summary>
    public static void CleanUpLegacyConfigFile(string applicationBaseDirectory)
    {
        try
        {
            var legacyPath = Path.Combine(applicationBaseDirectory, ".electron", "proxy-config.json");
            // A missing file is a no-op; a failed delete is only logged.
            if (File.Exists(legacyPath))
            {
                File.Delete(legacyPath);
                logger.Info(LogMessage.Create(
                    $"Deleted legacy proxy config from application directory: {legacyPath}"));
            }
        }
        catch (Exception ex)
        {
            logger.Warn(LogMessage.Create(
                $"Failed to delete legacy proxy config: {ex.Message}"));
        }
    }
}
