using System.Reflection;
using TheBrain.Core;
using TheBrain.Sys.Logging;

namespace Deku.Services;

/// <summary>
/// The core's start and exit. The search index of the data directory is claimed for this process
/// (a second instance fails to claim it), and a running marker tells the next start whether this
/// session ended cleanly and whether it lived past a minimal time.
/// </summary>
public class DekuStartup
{
    private static readonly ILogger logger = LogManager.GetLogger("Deku.Services.DekuStartup");
    private static readonly TimeSpan MinimalSurvivalTime = TimeSpan.FromSeconds(30);
    private readonly BackendPlatformInfo _platformInfo;
    private readonly string _systemDirectory;
    private FileStream? _searchLock;

    public DekuStartup(CoreConfiguration coreConfiguration, BackendPlatformInfo platformInfo)
    {
        _platformInfo = platformInfo;
        _systemDirectory = Path.Combine(coreConfiguration.ApplicationDataDirectory, "System");
        var marker = File.Exists(RunningMarker) ? File.ReadAllText(RunningMarker) : null;
        ApplicationWasRunning = marker != null;
        ApplicationPreviouslySurvivedMinimalTime = marker == null || marker.EndsWith("survived");
    }

    private string RunningMarker => Path.Combine(_systemDirectory, "running");

    public bool ApplicationWasRunning { get; }
    public bool ApplicationPreviouslySurvivedMinimalTime { get; }
    public double StartupProgress { get; private set; }

    /// <summary>Claims the search index; false when another instance holds it.</summary>
    public Task<bool> InitializeSearchAsync()
    {
        if (_searchLock != null) return Task.FromResult(true);
        Directory.CreateDirectory(_systemDirectory);
        try
        {
            _searchLock = new FileStream(Path.Combine(_systemDirectory, "search.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            return Task.FromResult(true);
        }
        catch (IOException e)
        {
            logger.Warn(LogMessage.Create($"Search index is held by another instance: {e.Message}"));
            return Task.FromResult(false);
        }
    }

    public async Task InitializeAsync(Assembly appAssembly)
    {
        await Localization.InitializeAsync(_platformInfo, LanguageSelection.English);
        StartupProgress = 0.5;
        Directory.CreateDirectory(_systemDirectory);
        File.WriteAllText(RunningMarker, DateTime.UtcNow.ToString("O"));
        _ = Task.Delay(MinimalSurvivalTime).ContinueWith(_ =>
        {
            if (File.Exists(RunningMarker)) File.AppendAllText(RunningMarker, " survived");
        });
        StartupProgress = 1;
        logger.Info(LogMessage.Create($"{appAssembly.GetName().Name} {_platformInfo.ApplicationVersion} initialized"));
    }

    public Task PrepareForUpdateAsync() => PrepareForExitAsync(true, false);

    /// <summary>Releases the search index; a normal exit also clears the running marker.</summary>
    public Task PrepareForExitAsync(bool isNormalExit, bool writeMetaData)
    {
        if (isNormalExit && File.Exists(RunningMarker)) File.Delete(RunningMarker);
        _searchLock?.Dispose();
        _searchLock = null;
        logger.Info(LogMessage.Create($"Prepared for exit (normal: {isNormalExit})"));
        return Task.CompletedTask;
    }
}
