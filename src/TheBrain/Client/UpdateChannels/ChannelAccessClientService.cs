using System.Reflection;
using Newtonsoft.Json;
using TheBrain.Core;
using TheBrain.Core.UpdateChannels;
using TheBrain.Sys.Logging;

namespace TheBrain.Client.UpdateChannels;

/// <summary>
/// Checks this build's release channel (the informational version's pre-release label, else stable)
/// against the channel grants cached from the product's cloud server (System/channel-access.json).
/// The cloud server can't be reached from here: a fetch fails as an unreachable server does and the
/// cached grants decide.
/// </summary>
public class ChannelAccessClientService
{
    private static readonly ILogger logger = LogManager.GetLogger("TheBrain.Client.UpdateChannels.ChannelAccessClientService");
    private readonly string _cachePath;

    public ChannelAccessClientService(CoreConfiguration coreConfiguration)
    {
        _cachePath = Path.Combine(coreConfiguration.ApplicationDataDirectory, "System", "channel-access.json");
    }

    public string ActiveChannel { get; } = ChannelOf(Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion);

    private static string ChannelOf(string? informationalVersion)
    {
        var label = informationalVersion?.Split('+')[0].Split('-', 2).ElementAtOrDefault(1);
        return string.IsNullOrEmpty(label) ? ChannelAccessDecision.StableChannel : label.Split('.')[0].ToLowerInvariant();
    }

    public ChannelAccessDecision EvaluateFromCache()
    {
        Dictionary<string, bool>? grants = null;
        try
        {
            if (File.Exists(_cachePath)) grants = JsonConvert.DeserializeObject<Dictionary<string, bool>>(File.ReadAllText(_cachePath));
        }
        catch (Exception e)
        {
            logger.Warn(LogMessage.Create($"Channel access cache unreadable: {e.Message}"));
        }

        return ChannelAccessDecision.Evaluate(grants, ActiveChannel);
    }

    public Task<ChannelAccessDecision> FetchEvaluateAndCacheAsync()
    {
        logger.Warn(LogMessage.Create("Channel access fetch failed: the server can't be reached; the cached grants decide"));
        return Task.FromResult(EvaluateFromCache());
    }
}
