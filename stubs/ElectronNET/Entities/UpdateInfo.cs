// Stand-in for ElectronNET.API.Entities' UpdateInfo, UpdateCheckResult and ProgressInfo: auto-updater results.
namespace ElectronNET.API.Entities;

public class UpdateInfo
{
    public string? Version { get; set; }
}

public class UpdateCheckResult
{
    public UpdateInfo? UpdateInfo { get; set; }
}

public class ProgressInfo
{
    public double Percent { get; set; }
}
