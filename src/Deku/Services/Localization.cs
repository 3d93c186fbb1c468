using TheBrain.Core;
using TheBrain.Sys;

namespace Deku.Services;

public enum LanguageSelection { English }

/// <summary>Strings of the desktop host by key, from the app's localizer; the key itself while none is set.</summary>
public static class Localization
{
    public static ILocalizer? Localizer { get; set; }

    public static LanguageSelection Language { get; private set; }

    public static Task InitializeAsync(BackendPlatformInfo platformInfo, LanguageSelection language)
    {
        Language = language;
        return Task.CompletedTask;
    }

    public static string GetText(string key, int count, bool useCount) =>
        useCount ? GetText(key, new[] { count.ToString("N0") }) : Localizer?[key] ?? key;

    public static string GetText(string key, string[] args) => string.Format(Localizer?[key] ?? key, args);
}
