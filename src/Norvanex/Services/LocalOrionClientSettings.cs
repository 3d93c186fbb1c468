using System.Security.Cryptography;
using System.Text.Json;
using Orion.Shared.Middleware;
using TheBrain.Core;

namespace Norvanex.Services;

/// <summary>
/// The local API's keys: one a user, made on first request (Account > API Keys...) and kept on
/// this machine in System/local-api-keys.json under the application data directory.
/// </summary>
public class LocalOrionClientSettings : IOrionClientSettings
{
    private readonly string _keysPath;
    private readonly object _sync = new();

    public LocalOrionClientSettings(CoreConfiguration coreConfiguration)
    {
        _keysPath = Path.Combine(coreConfiguration.ApplicationDataDirectory, "System", "local-api-keys.json");
    }

    private Dictionary<Guid, string> Load()
        => File.Exists(_keysPath) ? JsonSerializer.Deserialize<Dictionary<Guid, string>>(File.ReadAllText(_keysPath)) ?? new() : new();

    /// <summary>The user's key, made and saved when the user has none yet.</summary>
    public string GetApiKey(Guid userId)
    {
        lock (_sync)
        {
            var keys = Load();
            if (!keys.TryGetValue(userId, out var key))
            {
                keys[userId] = key = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
                Directory.CreateDirectory(Path.GetDirectoryName(_keysPath)!);
                File.WriteAllText(_keysPath, JsonSerializer.Serialize(keys));
            }
            return key;
        }
    }

    public Guid? FindUserIdByApiKey(string apiKey)
    {
        lock (_sync)
        {
            foreach (var (userId, key) in Load())
            {
                if (CryptographicOperations.FixedTimeEquals(System.Text.Encoding.UTF8.GetBytes(key), System.Text.Encoding.UTF8.GetBytes(apiKey)))
                    return userId;
            }
            return null;
        }
    }
}
