using TheBrain.Client.Model;

namespace TheBrain.Client;

/// <summary>The client side of the app's logic: accounts, brains and their server connections.</summary>
public interface IClientLogic
{
    /// <summary>The accounts signed in on this machine.</summary>
    IReadOnlyList<Account> SignedInAccounts { get; }

    /// <summary>The user's connection to the server.</summary>
    Task<IServerLogicConnector> GetServerLogicConnectorAsync(Guid userId);

    /// <summary>How the user reaches the brain (AccessType.None when the user has no such brain).</summary>
    Task<TheBrain.Core.AccessContext> GetAccessContextAsync(Guid userId, Guid brainId, bool forWriting, string? sharingToken);

    /// <summary>The brain's thumbnail file, if it has one.</summary>
    Task<string?> GetBrainThumbnailPathAsync(ExtendedBrainInfo brain);
}
