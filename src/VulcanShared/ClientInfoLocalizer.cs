using TheBrain.Client;
using TheBrain.Core;
using Venus;
using VulcanShared.Model;

namespace VulcanShared;

/// <summary>
/// A client's strings: the flat JSON strings file of the UI language under Resources/Strings
/// (key to text), with English as the fallback. A key that neither has reads as itself.
/// </summary>
public class ClientInfoLocalizer
{
    public ClientInfoLocalizer(VulcanClientInfo clientInfo, IClientLogic clientLogic, ILocalizerHelper localizerHelper,
        BackendPlatformInfo backendPlatformInfo, CoreConfiguration coreConfiguration)
    {
        LocalizationDict = Read(System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
        FallbackLocalizationDict = Read("en");
    }

    public Dictionary<string, string> LocalizationDict { get; }

    public Dictionary<string, string> FallbackLocalizationDict { get; }

    public string this[string key] => LocalizationDict.TryGetValue(key, out var text) || FallbackLocalizationDict.TryGetValue(key, out text) ? text : key;

    private static Dictionary<string, string> Read(string language)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Resources", "Strings", language + ".json");
        return File.Exists(path)
            ? System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new()
            : new();
    }
}
