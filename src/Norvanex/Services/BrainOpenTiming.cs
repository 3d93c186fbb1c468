using System.Diagnostics;
using TheBrain.Sys.Logging;

namespace Norvanex.Services;

/// <summary>
/// Brain-open timing (instrumentation only — measures, does not change
/// behavior). Logs the elapsed time from <see cref="Start"/> to setup
/// completion and to plex render completion. Marks are emitted only while a
/// timing is open.
/// </summary>
public static class BrainOpenTiming
{
    private static readonly TheBrain.Sys.Logging.ILogger logger =
        TheBrain.Sys.Logging.LogManager.GetLogger(
            "Norvanex.Services.BrainOpenTiming");

    private static long _startTimestamp;
    private static string? _approach;
    private static bool _setupLogged;

    public static void Start(string approach)
    {
        _approach = approach;
        _setupLogged = false;
        _startTimestamp = Stopwatch.GetTimestamp();
        logger.Info(LogMessage.Create("BRAIN_OPEN_TIMING start approach=" + approach));
    }

    public static void MarkSetupComplete()
    {
        if (_approach == null || _setupLogged) return;
        _setupLogged = true;
        logger.Info(LogMessage.Create(
            $"BRAIN_OPEN_TIMING setup-complete approach={_approach} " +
            $"elapsedMs={GetElapsedMs()}"));
    }

    public static void MarkPlexRenderComplete()
    {
        if (_approach == null) return;
        logger.Info(LogMessage.Create(
            $"BRAIN_OPEN_TIMING plex-render-complete approach={_approach} " +
            $"elapsedMs={GetElapsedMs()}"));
        _approach = null;
    }

    private static long GetElapsedMs()
    {
        return (Stopwatch.GetTimestamp() - _startTimestamp) * 1000
               / Stopwatch.Frequency;
    }
}
