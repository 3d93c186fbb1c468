using Venus.CommandManager;
using VulcanShared.Model;

namespace Venus.Services;

/// <summary>Files dropped on or handed to a window go into the user's BrainBox inbox.</summary>
public class BrainBoxFileImporter
{
    private readonly MetaBrainManager _metaBrainManager;
    private readonly VulcanClientInfo _clientInfo;

    public BrainBoxFileImporter(MetaBrainManager metaBrainManager, VulcanClientInfo clientInfo)
    {
        _metaBrainManager = metaBrainManager;
        _clientInfo = clientInfo;
    }

    /// <summary>Attaches each existing file or folder; the count of those added.</summary>
    public async Task<int> AddFilesToBrainBoxAsync(string[] paths)
    {
        var added = 0;
        foreach (var path in paths.Where(p => File.Exists(p) || Directory.Exists(p)))
            if ((await _metaBrainManager.AttachFileOrFolderToInboxAsync(_clientInfo.UserId, path)).IsSuccess())
                added++;
        return added;
    }
}
