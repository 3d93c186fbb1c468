using Deku.Services.Deployment;
using TheBrain.Sys.Logging;

namespace Norvanex.Services;

/// <summary>
/// Platform update logic for Electron desktop (macOS DMG)
/// </summary>
public class ElectronPlatformUpdateLogic : IPlatformUpdateLogic
{
    private static readonly ILogger logger = LogManager.GetLogger("Norvanex.Services.ElectronPlatformUpdateLogic");

    /// <summary>
    /// Get the local file path where update should be saved
    /// </summary>
    public string GetLocalUpdateFilePath(Version version)
    {
        var tempPath = Path.GetTempPath();
        var updateFolder = Path.Combine(tempPath, "WelreLio", "Updates");
        return Path.Combine(updateFolder, $"WelreLio-{version}.dmg");
    }

    /// <summary>
    /// Apply update (open the DMG, which shows it in Finder)
    /// </summary>
    public async Task<bool> ApplyUpdateAsync(Version version, bool installSilently = false)
    {
        var localPath = GetLocalUpdateFilePath(version);

        if (!File.Exists(localPath))
        {
            logger.Warn(LogMessage.Create("Update file not found at {0}", localPath));
            return false;
        }

        try
        {
            // Open the DMG in Finder - user drags app to Applications
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "open",
                ArgumentList = { localPath },
                UseShellExecute = false
            };
            System.Diagnostics.Process.Start(psi);

            logger.Info(LogMessage.Create("Opened update DMG at {0}", localPath));

            // Don't kill Electron - let user drag app first
            return true;
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create("Failed to open update DMG: {0}", ex));
            return false;
        }
    }
}
