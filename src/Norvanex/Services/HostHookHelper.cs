using System;
using System.Threading.Tasks;
using ElectronNET.API;
using TheBrain.Sys.Logging;

namespace Norvanex.Services;

/// <summary>
/// Helper class for calling HostHook functions with timeout protection.
/// Wraps ElectronNET.API.Electron.HostHook.CallAsync with race-based timeout.
/// </summary>
public static class HostHookHelper
{
    /// <summary>
    /// Default timeout for HostHook calls (1 second).
    /// </summary>
    public static TimeSpan DefaultTimeout { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Call a HostHook function with timeout protection.
    /// </summary>
    /// <typeparam name="T">The return type expected from the hook.</typeparam>
    /// <param name="hookName">The name of the HostHook to call (e.g., "isWindowsFullScreen").</param>
    /// <param name="logger">Logger for timeouts and errors, or null.</param>
    /// <param name="args">Arguments to pass to the hook.</param>
    /// <returns>The result from the hook, or default(T) if timeout or error occurs.</returns>
    public static async Task<T> CallAsync<T>(string hookName, ILogger logger, params object[] args) where T : class
    {
        return await CallAsync<T>(hookName, DefaultTimeout, logger, args);
    }

    /// <summary>
    /// Call a HostHook function with custom timeout protection.
    /// </summary>
    /// <typeparam name="T">The return type expected from the hook.</typeparam>
    /// <param name="hookName">The name of the HostHook to call.</param>
    /// <param name="timeout">Maximum time to wait for response.</param>
    /// <param name="logger">Logger for timeouts and errors, or null.</param>
    /// <param name="args">Arguments to pass to the hook.</param>
    /// <returns>The result from the hook, or default(T) if timeout or error occurs.</returns>
    public static async Task<T> CallAsync<T>(string hookName, TimeSpan timeout, ILogger logger, params object[] args) where T : class
    {
        try
        {
            Task<T> callTask = args.Length switch
            {
                0 => Electron.HostHook.CallAsync<T>(hookName),
                1 => Electron.HostHook.CallAsync<T>(hookName, args[0]),
                2 => Electron.HostHook.CallAsync<T>(hookName, args[0], args[1]),
                3 => Electron.HostHook.CallAsync<T>(hookName, args[0], args[1], args[2]),
                4 => Electron.HostHook.CallAsync<T>(hookName, args[0], args[1], args[2], args[3]),
                5 => Electron.HostHook.CallAsync<T>(hookName, args[0], args[1], args[2], args[3], args[4]),
                _ => throw new ArgumentException($"HostHookHelper.CallAsync supports up to 5 arguments, but {args.Length} were provided")
            };

            // Race the call against a timeout
            var task = callTask;
            var completed = await Task.WhenAny(task, Task.Delay(timeout));
            if (completed == task)
            {
                return await task;
            }

            logger?.Warn(LogMessage.Create($"HostHook '{hookName}' timed out after {timeout.TotalMilliseconds}ms"));
            return null;
        }
        catch (Exception ex)
        {
            logger?.Error(LogMessage.Create($"HostHook '{hookName}' failed: {ex.Message}"));
            return null;
        }
    }
}
