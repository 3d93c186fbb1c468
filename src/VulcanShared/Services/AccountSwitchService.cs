using Deku.Services;
using TheBrain.Core;
using TheBrain.Sys.Logging;
using VulcanShared.Model;

namespace VulcanShared.Services;

/// <summary>
/// Switches the client to another account chosen in the UI. Only accounts signed in on this device can be chosen;
/// with sign-in refused that is the local user, so a switch to any other account is refused.
/// </summary>
public class AccountSwitchService
{
    private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Services.AccountSwitchService");
    private readonly VulcanClientInfo _clientInfo;
    private readonly EventBus _eventBus;

    public AccountSwitchService(VulcanClientInfo clientInfo, EventBus eventBus)
    {
        _clientInfo = clientInfo;
        _eventBus = eventBus;
    }

    public async Task<bool> SwitchFromUISelectionAsync(IWindowTabManager windowTabManager, SwitchTarget target)
    {
        var oldUserId = _clientInfo.UserId;
        if (target.UserId == oldUserId)
            return true;
        if (target.UserId != TheBrain.Client.Model.Account.LOCAL_USER_ID)
        {
            logger.Warn(LogMessage.Create($"Account switch to {target.UserId} refused: the account is not signed in on this device."));
            return false;
        }
        _clientInfo.Account = null;
        await _eventBus.PublishAccountChangedAsync(_clientInfo.ClientId, this,
            new AccountChangedEventArgs { OldUserId = oldUserId, NewUserId = target.UserId, IsAccountSwitch = true });
        return true;
    }
}
