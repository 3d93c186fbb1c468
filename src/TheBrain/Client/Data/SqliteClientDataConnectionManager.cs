using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TheBrain.Core;

namespace TheBrain.Client.Data;

/// <summary>Reads the client's meta settings (the desktop settings file of the data directory) before any service is built.</summary>
public static class SqliteClientDataConnectionManager
{
    /// <summary>The JSON text of the setting's value, or null when it is not set.</summary>
    public static string? ReadMetaSettingDirect(CoreConfiguration config, string key)
    {
        var path = Deku.Services.DesktopSettings.FilePath(config);
        if (!File.Exists(path))
            return null;
        var values = JObject.Parse(File.ReadAllText(path));
        return values.TryGetValue(key, out var token) && token.Type != JTokenType.Null ? token.ToString(Formatting.None) : null;
    }
}
