using Deku.Services;
using TheBrain.Client;
using TheBrain.Client.Model;
using TheBrain.Core;
using TheBrain.Sys.Logging;
using VulcanShared.Model;

namespace VulcanShared.Services;

/// <summary>
/// Switches the client to another account: one chosen in the UI (only accounts signed in on this device: the current
/// one and the local user), one that signs in, or the local user on sign-out. Signing in and out parks the layout of
/// the account that leaves and restores the next account's layout in the kept window.
/// </summary>
public class AccountSwitchService
{
    private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Services.AccountSwitchService");
    private readonly VulcanClientInfo _clientInfo;
    private readonly EventBus _eventBus;
    private readonly IAccountLayoutHost _layoutHost;
    private readonly DesktopSettings _settings;

    public AccountSwitchService(VulcanClientInfo clientInfo, EventBus eventBus, IAccountLayoutHost layoutHost, DesktopSettings settings)
    {
        _clientInfo = clientInfo;
        _eventBus = eventBus;
        _layoutHost = layoutHost;
        _settings = settings;
    }

    public async Task<bool> SwitchFromUISelectionAsync(IWindowTabManager windowTabManager, SwitchTarget target)
    {
        var oldUserId = _clientInfo.UserId;
        if (target.UserId == oldUserId)
            return true;
        if (target.UserId != Account.LOCAL_USER_ID)
        {
            logger.Warn(LogMessage.Create($"Account switch to {target.UserId} refused: the account is not signed in on this device."));
            return false;
        }
        _clientInfo.Account = null;
        await _eventBus.PublishAccountChangedAsync(_clientInfo.ClientId, this,
            new AccountChangedEventArgs { OldUserId = oldUserId, NewUserId = target.UserId, IsAccountSwitch = true });
        return true;
    }

    /// <summary>
    /// Signs in with the account server; on success the client is the account's, and the kept window shows the account's
    /// stored layout (LayoutRestored) or its brains list.
    /// </summary>
    public async Task<(bool Success, string? Error, bool LayoutRestored)> SignInAsync(string username, string password, int keptWindowId)
    {
        var (account, error) = await OfflineAccountServer.SignInAsync(username, password);
        if (account == null)
        {
            logger.Warn(LogMessage.Create($"Sign-in of '{username}' refused: {error}"));
            return (false, error, false);
        }
        return (true, null, await ChangeAccountAsync(account, keptWindowId));
    }

    /// <summary>Signs the account out: the client is the local user's again.</summary>
    public Task SignOutAsync(int keptWindowId) => ChangeAccountAsync(null, keptWindowId);

    private async Task<bool> ChangeAccountAsync(Account? account, int keptWindowId)
    {
        var oldUserId = _clientInfo.UserId;
        await _layoutHost.ParkLayoutAsync(oldUserId);
        _clientInfo.Account = account;
        _settings.LastUserId = _clientInfo.UserId;
        logger.Info(LogMessage.Create($"Account changed from {oldUserId} to {_clientInfo.UserId}"));
        await _eventBus.PublishAccountChangedAsync(_clientInfo.ClientId, this,
            new AccountChangedEventArgs { OldUserId = oldUserId, NewUserId = _clientInfo.UserId });
        if (keptWindowId <= 0)
        {
            _layoutHost.ResumeSaving();
            return false;
        }
        await _layoutHost.CloseDownToOneWindowAsync(keptWindowId);
        return await _layoutHost.RestoreLayoutAsync(_clientInfo.UserId, keptWindowId);
    }
}
