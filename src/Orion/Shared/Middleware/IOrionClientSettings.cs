namespace Orion.Shared.Middleware;

/// <summary>Where the API keys of the API's users are kept.</summary>
public interface IOrionClientSettings
{
    /// <summary>The user the key belongs to, or null when it is nobody's key.</summary>
    Guid? FindUserIdByApiKey(string apiKey);

    /// <summary>The user's key, made when the user has none yet.</summary>
    string GetApiKey(Guid userId);
}
