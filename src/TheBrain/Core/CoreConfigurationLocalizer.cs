using Deku.Services;
using TheBrain.Sys;
using TheBrain.Sys.Logging;

namespace TheBrain.Core;

/// <summary>
/// The runtime localizer: the flat JSON strings file of the UI language shipped with the app
/// (Resources/Strings/{language}.json, key to text), English as the fallback, and the key itself when neither has it.
/// The files are read on first use.
/// </summary>
public class CoreConfigurationLocalizer : ILocalizerSingleton
{
    private static readonly ILogger logger = LogManager.GetLogger("TheBrain.Core.CoreConfigurationLocalizer");
    private readonly Lazy<(Dictionary<string, string> Language, Dictionary<string, string> English)> _strings;

    public CoreConfigurationLocalizer(CoreConfiguration configuration, string? stringsDirectory = null)
    {
        var directory = stringsDirectory ?? Path.Combine(AppContext.BaseDirectory, "Resources", "Strings");
        _strings = new(() => (Read(directory, System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName), Read(directory, "en")));
        Localization.Localizer = this;
    }

    public string this[string id] =>
        _strings.Value.Language.TryGetValue(id, out var text) || _strings.Value.English.TryGetValue(id, out text) ? text : id;

    private static Dictionary<string, string> Read(string directory, string language)
    {
        var path = Path.Combine(directory, language + ".json");
        try
        {
            return File.Exists(path) ? System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new() : new();
        }
        catch (Exception exception)
        {
            logger.Warn(LogMessage.Create($"Strings file {path} unreadable: {exception.Message}"));
            return new();
        }
    }
}
