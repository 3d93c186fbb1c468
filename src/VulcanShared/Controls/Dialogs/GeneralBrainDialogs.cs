using TheBrain.Sys.Logging;

namespace VulcanShared.Controls.Dialogs;

/// <summary>Brain-level dialogs of a page: uploading .brz brain files the user opened.</summary>
public class GeneralBrainDialogs
{
    private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Controls.Dialogs.GeneralBrainDialogs");

    /// <summary>The .brz files handed in and not yet imported.</summary>
    public List<string> PendingBrzFiles { get; } = new();

    public Task BrzFileUploadedAsync(List<string> paths)
    {
        foreach (var path in paths.Where(File.Exists))
        {
            logger.Info(LogMessage.Create($"Brain file to import: {path}"));
            PendingBrzFiles.Add(path);
        }
        return Task.CompletedTask;
    }
}
