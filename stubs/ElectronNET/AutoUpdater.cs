// Stand-in for ElectronNET.API.AutoUpdater: there is never a newer version here.
using ElectronNET.API.Entities;

namespace ElectronNET.API;

public class AutoUpdater
{
#pragma warning disable CS0067 // raised only when an update downloads, which never happens here
    public event Action<ProgressInfo>? OnDownloadProgress;
    public event Action<UpdateInfo>? OnUpdateDownloaded;
#pragma warning restore CS0067
    public event Action<string>? OnError;

    public bool AutoDownload { get; set; } = true;
    public bool AutoInstallOnAppQuit { get; set; } = true;
    public bool AllowDowngrade { get; set; }
    public bool AllowPrerelease { get; set; }

    public Task<UpdateCheckResult> CheckForUpdatesAsync() => Task.FromResult(new UpdateCheckResult());

    public Task<string> DownloadUpdateAsync()
    {
        OnError?.Invoke("No update is available.");
        return Task.FromResult(string.Empty);
    }

    public void QuitAndInstall(bool isSilent = false, bool isForceRunAfter = false) => Electron.App.Quit();
}
