using TheBrain.Sys.Logging;

namespace TheBrain.Sys;

public static class Extensions
{
    private static readonly ILogger logger = LogManager.GetLogger("TheBrain.Sys.Extensions");

    /// <summary>Lets a task run on unawaited, logging its exception under the caller's name.</summary>
    public static void EnableExceptionLogging(this Task task, string context)
    {
        task.ContinueWith(t => logger.Error(LogMessage.Create($"{context} failed: {t.Exception?.GetBaseException()}")),
            TaskContinuationOptions.OnlyOnFaulted);
    }
}
