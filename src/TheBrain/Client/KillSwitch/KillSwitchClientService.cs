using Newtonsoft.Json;
using TheBrain.Core;
using TheBrain.Core.KillSwitch;
using TheBrain.Sys.Logging;

namespace TheBrain.Client.KillSwitch;

/// <summary>
/// Checks this version against the kill-switch rules cached from the product's cloud server
/// (System/kill-switch.json under the application data directory). The cloud server can't be
/// reached from here: a fetch fails as an unreachable server does, and the cached rules stay in force.
/// </summary>
public class KillSwitchClientService
{
    private static readonly ILogger logger = LogManager.GetLogger("TheBrain.Client.KillSwitch.KillSwitchClientService");
    private readonly BackendPlatformInfo _platformInfo;
    private readonly string _cachePath;

    public KillSwitchClientService(BackendPlatformInfo platformInfo, CoreConfiguration coreConfiguration)
    {
        _platformInfo = platformInfo;
        _cachePath = Path.Combine(coreConfiguration.ApplicationDataDirectory, "System", "kill-switch.json");
    }

    public KillSwitchDecision EvaluateFromCache()
    {
        List<KillSwitchRule>? rules = null;
        try
        {
            if (File.Exists(_cachePath)) rules = JsonConvert.DeserializeObject<List<KillSwitchRule>>(File.ReadAllText(_cachePath));
        }
        catch (Exception e)
        {
            logger.Warn(LogMessage.Create($"Kill switch cache unreadable: {e.Message}"));
        }

        return KillSwitchDecision.Evaluate(rules, _platformInfo.ApplicationVersion);
    }

    public Task<KillSwitchDecision> FetchEvaluateAndCacheAsync(bool force) =>
        Task.FromException<KillSwitchDecision>(new HttpRequestException("The kill switch server can't be reached."));
}
