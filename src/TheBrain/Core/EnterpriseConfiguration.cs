using Newtonsoft.Json;

namespace TheBrain.Core;

/// <summary>Settings an organisation deploys machine-wide (Windows): enterprise.json under the common application data folder.</summary>
public static class EnterpriseConfiguration
{
    public static Dictionary<string, string> Settings { get; private set; } = new();

    public static void Load(Version applicationVersion)
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TheBrain", "enterprise.json");
        Settings = File.Exists(path) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path)) ?? new() : new();
    }
}
