using System.Collections.Concurrent;
using TheBrain.Core;
using TheBrain.Sys.Logging;

namespace Deku.Services;

/// <summary>Checks that the folders of the brains open in pages are still there, and logs the ones that went away.</summary>
public class DekuAttachmentSourceDirectoryVerifier
{
    private static readonly ILogger logger = LogManager.GetLogger("Deku.Services.DekuAttachmentSourceDirectoryVerifier");
    private readonly CoreConfiguration _configuration;
    private readonly ConcurrentDictionary<Guid, string> _monitored = new();

    public DekuAttachmentSourceDirectoryVerifier(CoreConfiguration configuration) => _configuration = configuration;

    public void Monitor(Guid userId, Guid brainId) =>
        _monitored[brainId] = Path.Combine(_configuration.BrainDataDirectory, userId.ToString(), brainId.ToString());

    public void Stop(Guid brainId) => _monitored.TryRemove(brainId, out _);

    /// <summary>The monitored brain folders that are missing.</summary>
    public List<string> Verify()
    {
        var missing = _monitored.Values.Where(directory => !Directory.Exists(directory)).ToList();
        foreach (var directory in missing)
            logger.Warn(LogMessage.Create("Brain folder missing: " + directory));
        return missing;
    }
}
