using System.Diagnostics;
using ElectronNET.API;
using TheBrain.Sys.Logging;

namespace Norvanex.Services;

/// <summary>
/// Tracks whether the app is quitting and whether Electron is still available, and makes
/// the backend and Electron exit together: a monitor watches Electron's process and, when it
/// exits without a quit event, forces both halves to exit.
/// </summary>
public static class ElectronShutdownGuard
{
    /// <summary>
    /// Volatile so the exit monitor's thread-pool loop sees flags set from other threads.
    /// </summary>
    private static volatile bool _isAppQuitting;

    private static volatile bool _isElectronUnavailable;

    /// <summary>
    /// Quit was requested from the Electron side (window close button or app menu).
    /// </summary>
    public static bool IsAppQuitting => _isAppQuitting;

    /// <summary>
    /// Electron is no longer available to the web app.
    /// </summary>
    public static bool IsElectronUnavailable => _isElectronUnavailable;

    private static readonly ILogger logger = LogManager.GetLogger("Norvanex.Services.ElectronShutdownGuard");

    /// <summary>
    /// 1 once the force-exit path has started, so the several paths that reach it
    /// together only exit once.
    /// </summary>
    private static int _forceExitStarted;

    /// <summary>
    /// Electron's process id, when Electron launched the web host.
    /// </summary>
    private static readonly int? ElectronPid = ParseElectronPid();

    public static void SetAppQuitting() => _isAppQuitting = true;

    public static void SetElectronUnavailable() => _isElectronUnavailable = true;

    /// <summary>
    /// Forces both halves to go at once, since Electron's process pair is joined and
    /// letting them go separately is what leaves one of them running.
    /// </summary>
    public static async Task ForceExitProcessPairAsync(string reason)
    {
        // Only the first caller proceeds; later callers return at once without waiting for the
        // exit.
        if (Interlocked.Exchange(ref _forceExitStarted, 1) == 1)
            return;

        logger.Warn(LogMessage.Create("Forcing exit of backend and Electron: " + reason));
        // Setting the flags first stops the exit monitor loop and marks Electron as gone to the
        // rest of the app.
        SetAppQuitting();
        SetElectronUnavailable();

        try
        {
            // Exit can throw once Electron's side is already gone; the kill below covers that
            // case.
            Electron.App.Exit(0);
        }
        catch {}

        // Give Electron a moment to exit before killing it and exiting the backend.
        await Task.Delay(TimeSpan.FromSeconds(2));
        KillElectronIfAlive();
        Environment.Exit(0);
    }

    /// <summary>
    /// Called when the backend shuts down: asks Electron to exit, waits briefly for its
    /// process, and kills it if the clean exit stalls.
    /// </summary>
    public static void ExitElectronForBackendShutdown(string reason)
    {
        logger.Warn(LogMessage.Create("Closing Electron: " + reason));

        SetAppQuitting();
        SetElectronUnavailable();

        try
        {
            Electron.App.Exit(0);
        }
        catch {}

        // Wait briefly for Electron's process, then kill it so the backend is never stranded.
        if (ElectronPid is not { } pid)
            return;

        // Waits at most 20 × 100 ms = 2 s, blocking the calling thread.
        for (int i = 0; i < 20 && IsProcessAlive(pid); i++)
        {
            Thread.Sleep(100);
        }
        KillElectronIfAlive();
    }

    public static void StartElectronExitMonitor()
    {
        if (ElectronPid is not { } pid)
        {
            logger.Info(LogMessage.Create("No electronPID argument - Electron exit monitor not started"));
            return;
        }

        logger.Info(LogMessage.Create($"Electron exit monitor started for Electron pid {pid}"));
        // Fire-and-forget on the thread pool; nothing awaits or observes this task.
        _ = Task.Run(async () =>
        {
            do
            {
                await Task.Delay(TimeSpan.FromSeconds(5));
                // A quit event seen after any five-second wait ends the monitor without forcing an
                // exit. Detecting Electron's exit can take up to five seconds.
                if (_isAppQuitting)
                    return;
            } while (IsProcessAlive(pid));

            await ForceExitProcessPairAsync("Electron process exited without a quit event");
        });
    }

    /// <summary>
    /// Any failure, including a pid that is no longer running, counts as not alive.
    /// </summary>
    private static bool IsProcessAlive(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch
        {
            return false;
        }
    }

    private static void KillElectronIfAlive()
    {
        if (ElectronPid is not { } pid)
            return;

        try
        {
            using var process = Process.GetProcessById(pid);
            if (!process.HasExited)
            {
                logger.Warn(LogMessage.Create($"Electron process {pid} still alive after exit request - killing it"));
                process.Kill();
            }
        }
        catch
        {
            // Already gone, or we have no right to touch it - nothing further to do.
        }
    }

    /// <summary>
    /// Describes when this process's electronPID started, for the logs.
    /// </summary>
    public static string DescribeElectronProcessStart()
    {
        if (ElectronPid is not { } pid)
            return "no electronPID argument (backend-first launch)";

        try
        {
            using var process = Process.GetProcessById(pid);
            var started = process.StartTime.ToUniversalTime();
            var agoSeconds = (DateTime.UtcNow - started).TotalSeconds;
            return $"pid {pid} started {started:yyyy-MM-dd HH:mm:ss.fff} UTC ({agoSeconds:F1}s before this backend's banner)";
        }
        catch (Exception ex)
        {
            return $"pid {pid} (start time unavailable: {ex.Message})";
        }
    }

    private static int? ParseElectronPid()
    {
        foreach (var arg in Environment.GetCommandLineArgs())
        {
            // The key may sit anywhere in an argument, in any case: "--electronPID=1234" gives
            // 1234. A value that does not parse is skipped, and the first one that parses wins.
            var index = arg.IndexOf("electronPID=", StringComparison.OrdinalIgnoreCase);
            if (index >= 0 &&
                int.TryParse(arg.Substring(index + "electronPID=".Length), out var pid))
            {
                return pid;
            }
        }

        return null;
    }
}
