/*
 * Checks for, downloads and installs app updates through Electron's auto-updater, building on the
 * shared update flow in the base class. The constructor sets the updater options and records the
 * detected installer type on the platform info. SupportsFeedUrl reads that type to decide whether
 * in-app updates are offered. DownloadUpdateAsync points the updater at the server's feed through
 * a host hook, runs a check and then a download while listening to updater events, and remembers
 * the downloaded version. CanApplyPendingUpdate accepts only that remembered version, and
 * ApplyUpdateAsync flushes pending writes and quits into the installer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ElectronNET.API;
using ElectronNET.API.Entities;
using TheBrain.Core;
using TheBrain.Core.Model;
using TheBrain.Core.Model.Api;
using TheBrain.Client;
using TheBrain.Client.Connectors;
using TheBrain.Sys;
using TheBrain.Sys.Logging;
using VulcanShared.Model;
using Deku.Services;
using Deku.Services.Deployment;
using Deku.Services.Platform;

namespace Norvanex.Services;

public class ElectronUpdateHelper : UpdateHelperBase
{
    private static readonly ILogger logger = LogManager.GetLogger("Norvanex.Services.ElectronUpdateHelper");

    // Upper bound for flushing pending writes before restarting to install.
    private static readonly TimeSpan UpdateSaveTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Set only after a download finishes in this instance and null until then, so
    /// CanApplyPendingUpdate rejects every non-null version before that point.
    /// </summary>
    private Version? _downloadedVersion = null;

    /// <inheritdoc/>
    public ElectronUpdateHelper(
        DekuStateManager dekuStateManager,
        DekuUserManager dekuUserManager,
        IClientLogic clientLogic,
        IServerLogicConnectorFactory serverLogicConnectorFactory,
        ILocalizer localizer,
        VulcanClientInfo clientInfo,
        BackendPlatformInfo backendPlatformInfo,
        IDekuContainerLocator dekuContainerLocator,
        CoreConfiguration coreConfiguration,
        IBrowserLauncher browserLauncher,
        IPlatformApp platformApp)
        : base(dekuStateManager, dekuUserManager, clientLogic, serverLogicConnectorFactory, localizer,
            clientInfo, backendPlatformInfo, dekuContainerLocator, coreConfiguration, browserLauncher, platformApp)
    {
        //Overwrite the autodownload, we check and decide
        ElectronNET.API.Electron.AutoUpdater.AutoDownload = false;

        // Lets electron-updater install a downloaded update when the app quits, even if
        // ApplyUpdateAsync is never called.
        ElectronNET.API.Electron.AutoUpdater.AutoInstallOnAppQuit = true;

        // allow to downgrade version
        ElectronNET.API.Electron.AutoUpdater.AllowDowngrade = true;

        // Detect installation type
        if (BackendPlatformInfo.IsWindows && DetectMsiInstallation())
        {
            // The registry scan runs only on Windows, and a matching MSI entry wins over the
            // portable case; SupportsFeedUrl then turns in-app downloads off for it.
            backendPlatformInfo.InstallerType = InstallerType.WindowsMsi;
            logger.Info(LogMessage.Create(
                "MSI installation detected — in-app download disabled, will show 'Learn More' for updates"));
        }
        else if (BackendPlatformInfo.IsWindows)
        {
            backendPlatformInfo.InstallerType = InstallerType.WindowsPortable;
        }
        else if (OperatingSystem.IsMacOS())
        {
            backendPlatformInfo.InstallerType = InstallerType.MacDmg;
        }
        else if (OperatingSystem.IsLinux())
        {
            // Linux probing can start an rpm process and wait up to two seconds, so construction
            // may block for that long.
            backendPlatformInfo.InstallerType = DetectLinuxInstallerType();
        }
        else
        {
            // Any other OS ends as NotSupported, which SupportsFeedUrl maps to false.
            backendPlatformInfo.InstallerType = InstallerType.NotSupported;
        }

        logger.Info(LogMessage.Create(
            "ElectronUpdateHelper initialized (InstallerType: {0})", backendPlatformInfo.InstallerType));
    }

    /// <summary>
    /// Linux installer detection: AppImage (APPIMAGE env var set by the AppImage runtime, highest
    /// confidence), then .deb (dpkg info file for our package), then .rpm (running binary is owned by an
    /// rpm package). Anything else (raw/portable binary, tarball) is NotSupported.
    /// </summary>
    private static InstallerType DetectLinuxInstallerType()
    {
        // AppImage runtime sets APPIMAGE to the path of the .AppImage file being executed
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("APPIMAGE")))
        {
            // A non-empty value is enough; the path itself is not checked.
            return InstallerType.LinuxAppImage;
        }

        // .deb: our package installs /var/lib/dpkg/info/<package>.list; presence of any welrelio* .list marks a .deb install
        try
        {
            var dpkgInfoDir = "/var/lib/dpkg/info";
            // Directory.Exists stops non-Debian systems from throwing here, and the wildcard
            // matches any list file whose name starts with the package prefix.
            if (Directory.Exists(dpkgInfoDir) && Directory.EnumerateFiles(dpkgInfoDir, "welrelio*.list").Any())
            {
                return InstallerType.LinuxDeb;
            }
        }
        catch (Exception ex)
        {
            // Any failure in the scan is logged at debug level, and detection moves on to the rpm
            // probe.
            logger.Debug(LogMessage.Create("Linux installer detection: dpkg info scan skipped ({0})", ex.Message));
        }

        // .rpm: rpm package doesn't leave a per-app marker file, so ask rpm which package owns this binary
        try
        {
            // Without a process path there is nothing to ask rpm about, so the probe is skipped.
            var exePath = Environment.ProcessPath ?? string.Empty;
            if (!string.IsNullOrEmpty(exePath))
            {
                var psi = new ProcessStartInfo("rpm")
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false
                };
                psi.ArgumentList.Add("-qf");
                psi.ArgumentList.Add(exePath);
                // If rpm is not installed, starting it throws, and the catch below treats the
                // system as not rpm-based.
                using var proc = Process.Start(psi);
                // The probe gives up after two seconds. A timeout or a non-zero exit, such as when
                // no package owns the file, falls through to NotSupported.
                if (proc != null && proc.WaitForExit(2000) && proc.ExitCode == 0)
                {
                    var output = proc.StandardOutput.ReadToEnd().Trim();
                    // rpm prints the owning package's full name, so a case-insensitive prefix
                    // match on the package name is enough.
                    if (output.StartsWith("WelreLio", StringComparison.OrdinalIgnoreCase))
                    {
                        return InstallerType.LinuxRpm;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            logger.Debug(LogMessage.Create("Linux installer detection: rpm probe skipped ({0})", ex.Message));
        }

        return InstallerType.NotSupported;
    }

    // On Windows, detect if the app was installed via MSI by checking the registry.
    // WindowsInstaller='1' identifies MSI-installed apps,
    // and DisplayVersion must be a prefix of our application version.
    private bool DetectMsiInstallation()
    {
        try
        {
            var currentVersion = _backendPlatformInfo.ApplicationVersion.ToString();
            // Both the native view and the 32-bit-on-64-bit view of the uninstall list are
            // searched, so an MSI registered in either one is found.
            string[] uninstallRoots =
            {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
            };
            foreach (var uninstallRoot in uninstallRoots)
            {
                using var uninstallKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(uninstallRoot);
                // A missing root is skipped rather than treated as an error.
                if (uninstallKey is null) continue;

                foreach (var subKeyName in uninstallKey.GetSubKeyNames())
                {
                    using var subKey = uninstallKey.OpenSubKey(subKeyName);
                    if (subKey is null) continue;

                    // An entry must name the app, be flagged as MSI-installed and carry a
                    // non-empty version. A missing value, or one of another type, skips the entry.
                    if (subKey.GetValue("DisplayName") is not string displayName) continue;

                    if (!displayName.StartsWith("WelreLio", StringComparison.OrdinalIgnoreCase)) continue;

                    if (subKey.GetValue("WindowsInstaller") is not int windowsInstaller || windowsInstaller != 1)
                        continue;

                    if (subKey.GetValue("DisplayVersion") is not string displayVersion || string.IsNullOrEmpty(displayVersion))
                        continue;
                    // This uninstall entry is for the exact app this process is running, check:
                    if (currentVersion.StartsWith(displayVersion) || displayVersion.StartsWith(currentVersion))
                    {
                        logger.Info(LogMessage.Create(
                            "MSI installation detected: {0} v{1}", displayName, displayVersion));
                        return true;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any registry error is logged and the install is treated as non-MSI, so Windows falls
            // back to the portable type.
            logger.Warn(LogMessage.Create(
                "Failed to check MSI installation status: {0}", ex.Message));
        }
        return false;
    }

    /// <summary>
    /// Only the portable Windows build, the Mac DMG and PKG builds and AppImage update in-app. Deb,
    /// rpm, MSI and NotSupported all fall to the default of false.
    /// </summary>
    protected override bool SupportsFeedUrl
    {
        get
        {
            var installerType = _backendPlatformInfo.InstallerType;
            return installerType switch
            {
                InstallerType.WindowsPortable => true,
                InstallerType.MacDmg => true,
                InstallerType.MacPkg => true,
                InstallerType.LinuxAppImage => true,
                InstallerType.WindowsMsi => false,     // MSI not supported for in-app updates
                _ => false,
            };
        }
    }
    /// <summary>
    /// Returns true only once the update has fully downloaded. Every failure path throws instead:
    /// missing feed, rejected feed URL, updater error, no update found, the 30-second check timeout
    /// and the 10-minute download timeout.
    /// </summary>
    protected override async Task<bool> DownloadUpdateAsync(TheBrain.Core.Model.Api.UpdateInfo updateInfo, Version latestVersion, bool isExeInstall, Guid notificationId, DistributionChannel channel)
    {
        //Get feedUrl from server
        var feedUrl = updateInfo.FeedUrl;
        // An empty feed from the server is a hard failure, raised before any updater state is
        // touched.
        if (string.IsNullOrEmpty(feedUrl))
        {
            throw new Exception($"Server did not provide a feed URL for channel: {channel}");
        }

        //SetFeedUrl
        var setFeedParamsJson = System.Text.Json.JsonSerializer.Serialize(new { feedUrl });
        // The host hook receives JSON such as {"feedUrl":"..."} and has five seconds to answer.
        var setFeedResult = await HostHookHelper.CallAsync<object>("autoupdate-setFeedURL",
            TimeSpan.FromSeconds(5), logger, setFeedParamsJson);
        // Stays false unless the reply is a JSON element whose success property is the boolean
        // true. A missing property, a different reply type or a non-boolean value all lead to the
        // exception below.
        var success = false;
        try
        {
            if (setFeedResult is System.Text.Json.JsonElement je
                && je.TryGetProperty("success", out var successProp))
            {
                success = successProp.GetBoolean();
            }
        }
        catch (Exception ex)
        {
            logger.Debug(LogMessage.Create("Failed to read setFeedResult.success: {0}", ex.Message));
        }
        if (!success)
        {
            throw new Exception($"Failed to set feed URL for channel {channel}: {feedUrl}");
        }
        logger.Info(LogMessage.Create("Feed URL set successfully: {0}", feedUrl));

        // Prereleases are allowed on every channel except Stable, and this is set before the check
        // so the check sees the right set of versions.
        ElectronNET.API.Electron.AutoUpdater.AllowPrerelease = channel != DistributionChannel.Stable;

        // Track completion via a TaskCompletionSource
        var downloadTcs = new TaskCompletionSource<bool>();

        // Fires if electron-updater reports an error
        TaskCompletionSource<Exception> updaterErrorTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);

        // Handle download progress events
        void OnDownloadProgress(ProgressInfo progress)
        {
            if (progress == null) return;
            // Percent is rounded by N0, so 42.7 shows as "43", and each event updates the same
            // notification id.
            var details = _localizer.Format("UpdateDialog.DownloadingProgress", progress.Percent.ToString("N0"));
            UpdateNotificationProgress(notificationId, _localizer["UpdateDialog.Downloading"], details);
            logger.Debug(LogMessage.Create("Download progress: {0}%", progress.Percent));
        }

        // Handle download completed event
        void OnUpdateDownloaded(ElectronNET.API.Entities.UpdateInfo info)
        {
            logger.Info(LogMessage.Create("Update downloaded: version {0}", info?.Version ?? "unknown"));
            // TrySetResult keeps a late or repeated downloaded event from throwing once the task
            // has already completed.
            downloadTcs.TrySetResult(true);
        }

        // Handle download error event
        void OnError(string errorMessage)
        {
            logger.Error(LogMessage.Create("Updater error: {0}", errorMessage));
            // first line of the log dump is a readable summary
            var firstLine = errorMessage?.Split('\n')[0].Trim();
            // If the message is null or its first line is blank, the whole message is kept. A
            // message whose first line is "Cannot download", followed by stack lines, surfaces as
            // just "Cannot download".
            var surfaced = new Exception(string.IsNullOrEmpty(firstLine) ? errorMessage : firstLine);
            // Both sources are completed so the error ends whichever phase is waiting: the check
            // races updaterErrorTcs, and the download waits on downloadTcs.
            updaterErrorTcs.TrySetResult(surfaced);
            downloadTcs.TrySetException(surfaced);
        }

        try
        {
            // Handlers are attached before the check starts so no early event is missed. The
            // finally block removes them so a later call does not stack duplicates.
            ElectronNET.API.Electron.AutoUpdater.OnDownloadProgress += OnDownloadProgress;
            ElectronNET.API.Electron.AutoUpdater.OnUpdateDownloaded += OnUpdateDownloaded;
            ElectronNET.API.Electron.AutoUpdater.OnError += OnError;

            // Start update check (electron-updater internal state)
            logger.Info(LogMessage.Create("Calling CheckForUpdatesAsync for electron-updater internal state..."));
            var checkTask = ElectronNET.API.Electron.AutoUpdater.CheckForUpdatesAsync();
            // The check races an updater error against a 30-second delay, and whichever finishes
            // first decides the branch below.
            var completed = await Task.WhenAny(checkTask, updaterErrorTcs.Task, Task.Delay(TimeSpan.FromSeconds(30)));
            if (completed == updaterErrorTcs.Task)
            {
                // electron-updater reported an error
                throw updaterErrorTcs.Task.Result;
            }
            if (completed != checkTask)
            {
                // The check did not complete within 30s
                throw new Exception($"electron-updater check timed out. Feed URL: {feedUrl}");
            }

            // Awaiting the finished check rethrows its own failure, if there was one.
            var checkResult = await checkTask;
            // A null result or a missing UpdateInfo means the feed offered nothing, and that is
            // reported as an error.
            if (checkResult?.UpdateInfo == null)
            {
                throw new Exception($"electron-updater found no update for channel: {channel}");
            }

            logger.Info(LogMessage.Create(
                "electron-updater found version {0}, starting download...",
                checkResult.UpdateInfo.Version));
            // The download is not awaited directly; its success is signalled by the downloaded
            // event. A faulted task is forwarded into downloadTcs with its first inner exception
            // unwrapped.
            _ = ElectronNET.API.Electron.AutoUpdater.DownloadUpdateAsync()
                .ContinueWith(t =>
                {
                    if (t.IsFaulted)
                    {
                        downloadTcs.TrySetException(t.Exception!.InnerException ?? t.Exception);
                    }
                });

            // Wait for the download to complete, fail or hit a 10-minute timeout
            var completedTask = await Task.WhenAny(downloadTcs.Task, Task.Delay(TimeSpan.FromMinutes(10)));
            // Reaching the delay first means ten minutes passed with neither a downloaded event
            // nor an error.
            if (completedTask != downloadTcs.Task)
            {
                throw new Exception("Update download timed out");
            }

            // Re-await to propagate exceptions, if any
            await downloadTcs.Task;

            // The recorded version is the one the caller asked for, not the one electron-updater
            // reported.
            _downloadedVersion = latestVersion;

            return true;
        }
        finally
        {
            // Runs on success and on every failure, including both timeouts.
            ElectronNET.API.Electron.AutoUpdater.OnDownloadProgress -= OnDownloadProgress;
            ElectronNET.API.Electron.AutoUpdater.OnUpdateDownloaded -= OnUpdateDownloaded;
            ElectronNET.API.Electron.AutoUpdater.OnError -= OnError;
        }
    }

    protected override bool CanApplyPendingUpdate(Version pendingUpdateVersion)
    {
        return pendingUpdateVersion == _downloadedVersion;
    }

    protected override async Task<bool> ApplyUpdateAsync(Version version, bool isExeInstall)
    {
        logger.Info(LogMessage.Create("Applying update: calling QuitAndInstall..."));

        // Notify the user that the app is restarting
        Electron.Notification.Show(new NotificationOptions(
            "WelreLio",
            _localizer["UpdateDialog.Restarting"]) { Silent = true });

        // Flush pending writes before quitting
        var saveResult = await PendingWriteTracker.Default.FlushAndWaitAsync(UpdateSaveTimeout);
        // An incomplete flush is only logged, and the restart goes ahead so a slow write cannot
        // block the update.
        if (!saveResult.Completed)
        {
            logger.Warn(LogMessage.Create(
                $"Restarting for the update with writes still pending after {UpdateSaveTimeout.TotalSeconds}s: {saveResult}"));
        }

        // Small delay to ensure the notification is shown before quitting
        await Task.Delay(200);
        // The arguments are electron-updater's isSilent and isForceRunAfter: install without
        // installer UI, then relaunch the app.
        ElectronNET.API.Electron.AutoUpdater.QuitAndInstall(true, true);

        return true;
    }
}
