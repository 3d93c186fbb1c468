using TheBrain.Sys.Logging;

namespace TheBrain.Sys;

public static class Extensions
{
    private static readonly ILogger logger = LogManager.GetLogger("TheBrain.Sys.Extensions");

    /// <summary>Logs a fire-and-forget task's failure instead of leaving it unobserved.</summary>
    public static async Task EnableExceptionLogging(this Task task, string? context = null)
    {
        try
        {
            await task;
        }
        catch (Exception e)
        {
            logger.Error(LogMessage.Create($"Background task failed ({context ?? "no context"}): {e}"));
        }
    }

    /// <summary>The same for callers that name it through <c>using static</c>, which imports no extension methods.</summary>
    public static Task EnableExceptionLogging(Task task) => task.EnableExceptionLogging(null);

    public static Task EnableExceptionLogging(this ValueTask task, string? context = null) => task.AsTask().EnableExceptionLogging(context);
}
