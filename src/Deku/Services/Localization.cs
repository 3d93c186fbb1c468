using TheBrain.Core;

namespace Deku.Services;

public enum LanguageSelection { English }

/// <summary>The app's language for the core's strings.</summary>
public static class Localization
{
    public static LanguageSelection Language { get; private set; }

    public static Task InitializeAsync(BackendPlatformInfo platformInfo, LanguageSelection language)
    {
        Language = language;
        return Task.CompletedTask;
    }
}
