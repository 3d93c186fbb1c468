using TheBrain.Core.Model;
using TheBrain.Sys.Logging;
using VulcanShared.Model;

namespace Deku.Services;

/// <summary>The checks run once at start-up (update, licence agreement); ChecksCompleted is raised when they are done.</summary>
public class StartupChecksService
{
    private static readonly ILogger logger = LogManager.GetLogger("Deku.Services.StartupChecksService");
    private const string DownloadUrl = "https://www.thebrain.com/download";
    private readonly DesktopSettings _settings;
    private TaskCompletionSource? _updateOutcome;

    public StartupChecksService(DesktopSettings settings) => _settings = settings;

    public event EventHandler ChecksCompleted;

    public bool HasCompleted { get; private set; }

    /// <summary>The checks are running: they wait on the user's answers.</summary>
    public bool IsPerforming { get; private set; }

    /// <summary>How the checks reach the user: set by the loading page of the first window.</summary>
    public Func<Task<bool>>? ShowEulaDialogAsync { get; set; }
    public Action? ShowEulaUpdatedNotification { get; set; }
    public Func<string, string, string[], bool, Task<int>>? ShowAlertAsync { get; set; }
    public Action? BeginInteractiveUpdate { get; set; }
    public Func<string, Task>? OpenUrlAsync { get; set; }

    /// <summary>An update failed or was turned down: the start goes on with this version.</summary>
    public bool UpdateFailedOrRejected { get; private set; }

    public void OnUpdateFailedOrRejected()
    {
        UpdateFailedOrRejected = true;
        _updateOutcome?.TrySetResult();
    }

    /// <summary>
    /// Asks for the licence agreement until its current version is accepted (declining quits the app), tells an
    /// expired build to update, then raises ChecksCompleted.
    /// </summary>
    public async Task PerformStartupChecksAsync()
    {
        IsPerforming = true;
        var accepted = _settings.EulaAcceptedVersion;
        if (accepted < EulaVersions.Current)
        {
            if (accepted > 0)
                ShowEulaUpdatedNotification?.Invoke();
            if (!await ShowEulaDialogAsync!())
            {
                logger.Info(LogMessage.Create("The licence agreement was declined: the app quits"));
                ElectronNET.API.Electron.App.Quit();
                return;
            }
            _settings.EulaAcceptedVersion = EulaVersions.Current;
        }

        if (BetaReleaseHelper.AppIsExpired && ShowAlertAsync != null)
        {
            var choice = await ShowAlertAsync("This beta version of Norvanex has expired. Update to the latest version to go on using it.",
                "Update required", new[] { "Update", "Learn More" }, false);
            if (choice == 0 && BeginInteractiveUpdate != null)
            {
                // The update quits the app to install; one that fails or is turned down lets the start go on.
                _updateOutcome = new(TaskCreationOptions.RunContinuationsAsynchronously);
                BeginInteractiveUpdate();
                await _updateOutcome.Task;
            }
            else if (choice == 1 && OpenUrlAsync != null)
                await OpenUrlAsync(DownloadUrl);
        }

        IsPerforming = false;
        HasCompleted = true;
        ChecksCompleted?.Invoke(this, EventArgs.Empty);
    }
}
