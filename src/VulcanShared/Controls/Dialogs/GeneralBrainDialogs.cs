using TheBrain.Client;
using TheBrain.Sys.Logging;
using VulcanShared.Model;
using VulcanShared.Services;

namespace VulcanShared.Controls.Dialogs;

/// <summary>Brain-level dialogs of a page: uploading .brz brain files the user opened.</summary>
public class GeneralBrainDialogs
{
    private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Controls.Dialogs.GeneralBrainDialogs");
    private readonly BrainStore _brainStore;
    private readonly VulcanClientInfo _clientInfo;
    private readonly ICoreAppActions _appActions;

    public GeneralBrainDialogs(BrainStore brainStore, VulcanClientInfo clientInfo, ICoreAppActions appActions)
    {
        _brainStore = brainStore;
        _clientInfo = clientInfo;
        _appActions = appActions;
    }

    /// <summary>Imports each brain archive as a new brain of the user and opens it.</summary>
    public async Task BrzFileUploadedAsync(List<string> paths)
    {
        foreach (var path in paths.Where(File.Exists))
        {
            logger.Info(LogMessage.Create($"Brain file to import: {path}"));
            await _appActions.OpenBrainAsync(await _brainStore.ImportBrainArchiveAsync(_clientInfo.UserId, path));
        }
    }
}
