using TheBrain.Client.Model;
using TheBrain.Core;
using VulcanShared.Model;

namespace TheBrain.Client;

/// <summary>The client's logic over the brain folders of this machine ({brain data}/{user}/{brain}/brain.json).</summary>
public class ClientLogic : IClientLogic
{
    private const string ThumbnailFileName = "brain-thumbnail.png";
    private readonly CoreConfiguration _configuration;
    private readonly VulcanClientInfo _clientInfo;

    public ClientLogic(CoreConfiguration configuration, VulcanClientInfo clientInfo)
    {
        _configuration = configuration;
        _clientInfo = clientInfo;
    }

    public IReadOnlyList<Account> SignedInAccounts => _clientInfo.Account is { } account ? [account] : [];

    /// <summary>Whether the folder holds user folders with brain folders in them.</summary>
    public static bool ContainsUserBrainFolders(string directory)
        => Directory.Exists(directory) && Directory.EnumerateDirectories(directory).Any(user => Guid.TryParse(Path.GetFileName(user), out _)
            && Directory.EnumerateDirectories(user).Any(brain => File.Exists(Path.Combine(brain, BrainStore.BrainFileName))));

    private string BrainDirectory(Guid userId, Guid brainId)
        => Path.Combine(_configuration.BrainDataDirectory, userId.ToString(), brainId.ToString());

    public Task<AccessContext> GetAccessContextAsync(Guid userId, Guid brainId, bool forWriting, string? sharingToken)
        => Task.FromResult(new AccessContext
        {
            UserId = userId,
            BrainId = brainId,
            AccessType = File.Exists(Path.Combine(BrainDirectory(userId, brainId), BrainStore.BrainFileName)) ? AccessType.Owner : AccessType.None
        });

    public Task<string?> GetBrainThumbnailPathAsync(ExtendedBrainInfo brain)
    {
        var path = Path.Combine(BrainDirectory(brain.AccessContext.UserId, brain.Id), ThumbnailFileName);
        return Task.FromResult(File.Exists(path) ? path : null);
    }

    public Task<IServerLogicConnector> GetServerLogicConnectorAsync(Guid userId)
        => Task.FromResult<IServerLogicConnector>(new OfflineServerLogicConnector());
}
