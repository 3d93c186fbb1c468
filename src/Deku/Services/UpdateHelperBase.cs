using Deku.Services.Platform;
using TheBrain.Client;
using TheBrain.Client.Connectors;
using TheBrain.Core;
using TheBrain.Core.Model;
using TheBrain.Core.Model.Api;
using TheBrain.Sys;
using TheBrain.Sys.Logging;
using VulcanShared.Model;

namespace Deku.Services;

/// <summary>The apps' update flow: asks the server for the channel's latest release; the platform downloads and applies it.</summary>
public abstract class UpdateHelperBase : IUpdateHelper
{
    private static readonly ILogger logger = LogManager.GetLogger("Deku.Services.UpdateHelperBase");

    protected readonly DekuStateManager _dekuStateManager;
    protected readonly DekuUserManager _dekuUserManager;
    protected readonly IClientLogic _clientLogic;
    protected readonly IServerLogicConnectorFactory _serverLogicConnectorFactory;
    protected readonly ILocalizer _localizer;
    protected readonly VulcanClientInfo _clientInfo;
    protected readonly BackendPlatformInfo _backendPlatformInfo;
    protected readonly IDekuContainerLocator _dekuContainerLocator;
    protected readonly CoreConfiguration _coreConfiguration;
    protected readonly IBrowserLauncher _browserLauncher;
    protected readonly IPlatformApp _platformApp;

    protected UpdateHelperBase(DekuStateManager dekuStateManager, DekuUserManager dekuUserManager, IClientLogic clientLogic,
        IServerLogicConnectorFactory serverLogicConnectorFactory, ILocalizer localizer, VulcanClientInfo clientInfo,
        BackendPlatformInfo backendPlatformInfo, IDekuContainerLocator dekuContainerLocator, CoreConfiguration coreConfiguration,
        IBrowserLauncher browserLauncher, IPlatformApp platformApp)
    {
        (_dekuStateManager, _dekuUserManager, _clientLogic, _serverLogicConnectorFactory, _localizer, _clientInfo) =
            (dekuStateManager, dekuUserManager, clientLogic, serverLogicConnectorFactory, localizer, clientInfo);
        (_backendPlatformInfo, _dekuContainerLocator, _coreConfiguration, _browserLauncher, _platformApp) =
            (backendPlatformInfo, dekuContainerLocator, coreConfiguration, browserLauncher, platformApp);
    }

    public event EventHandler? OnUpdateTriggered;
    public event EventHandler? OnUpdateFailed;
    public event EventHandler? OnApplyUpdateRejected;

    /// <summary>Whether this install can download updates itself from the feed the server names.</summary>
    protected abstract bool SupportsFeedUrl { get; }
    protected abstract Task<bool> DownloadUpdateAsync(UpdateInfo updateInfo, Version latestVersion, bool isExeInstall, Guid notificationId, DistributionChannel channel);
    protected abstract bool CanApplyPendingUpdate(Version pendingUpdateVersion);
    protected abstract Task<bool> ApplyUpdateAsync(Version version, bool isExeInstall);

    /// <summary>Beta builds (those with an expiry date) follow the beta channel.</summary>
    protected static DistributionChannel Channel => BetaReleaseHelper.ExpiryDate is null ? DistributionChannel.Stable : DistributionChannel.Beta;

    /// <summary>The channel's latest release and its version when it is newer than this app, else null.</summary>
    public async Task<(UpdateInfo Info, Version Version)?> CheckForUpdateAsync()
    {
        var response = await _serverLogicConnectorFactory.Create().GetUpdateInfoAsync(Channel, _backendPlatformInfo.OsTypeString);
        if (!response.IsSuccess() || response.Item is null || !Version.TryParse(response.Item.Version, out var latest))
            return null;
        return latest > _backendPlatformInfo.ApplicationVersion ? (response.Item, latest) : null;
    }

    public void HandleStartupUpdateCheck()
    {
        if (!BackendPlatformInfo.DisableBackgroundTasks) _ = RunUpdateAsync(false);
    }

    public void BeginInteractiveUpdate() => _ = RunUpdateAsync(true);

    /// <summary>Checks, then downloads and applies a newer release; an interactive run that can't update reports failure.</summary>
    public async Task<bool> RunUpdateAsync(bool interactive)
    {
        try
        {
            if (await CheckForUpdateAsync() is not { } update)
            {
                logger.Info(LogMessage.Create("No newer version on the {0} channel", Channel));
                if (interactive) OnUpdateFailed?.Invoke(this, EventArgs.Empty);
                return false;
            }
            if (!SupportsFeedUrl)
            {
                logger.Info(LogMessage.Create("Version {0} is out; this install updates outside the app", update.Version));
                if (interactive && !string.IsNullOrEmpty(update.Info.LearnMoreUrl)) await _browserLauncher.OpenAsync(update.Info.LearnMoreUrl);
                if (interactive) OnUpdateFailed?.Invoke(this, EventArgs.Empty);
                return false;
            }
            OnUpdateTriggered?.Invoke(this, EventArgs.Empty);
            var notificationId = Guid.NewGuid();
            UpdateNotificationProgress(notificationId, _localizer["UpdateDialog.Downloading"], "");
            if (!await DownloadUpdateAsync(update.Info, update.Version, false, notificationId, Channel)) throw new Exception("Download failed");
            if (!CanApplyPendingUpdate(update.Version) || !await ApplyUpdateAsync(update.Version, false))
            {
                OnApplyUpdateRejected?.Invoke(this, EventArgs.Empty);
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create("Update failed", ex));
            OnUpdateFailed?.Invoke(this, EventArgs.Empty);
            return false;
        }
    }

    /// <summary>Shows how far an update has come.</summary>
    protected void UpdateNotificationProgress(Guid notificationId, string title, string details)
        => logger.Info(LogMessage.Create("Update {0}: {1} {2}", notificationId, title, details));
}
