using TheBrain.Cloud.Info;

namespace Deku.Services.Models;

/// <summary>
/// Checks whether the account is used on another computer at the same time. The check asks the
/// cloud server, which can't be reached here, so it finds no other computer.
/// </summary>
public class DeviceInfoService
{
    public TimeSpan CheckInterval { get; } = TimeSpan.FromMinutes(10);

    public bool IsMultiDeviceUseAbandoned { get; private set; }

    public DeviceInfoCheckResult CheckForMultiDeviceUse() => IsMultiDeviceUseAbandoned ? DeviceInfoCheckResult.Abandoned : DeviceInfoCheckResult.Match;

    public void ResolveMultiDeviceUse(bool willUseThisComputer) => IsMultiDeviceUseAbandoned = !willUseThisComputer;

    public void AbandonMultiDeviceWarning() => IsMultiDeviceUseAbandoned = true;
}
