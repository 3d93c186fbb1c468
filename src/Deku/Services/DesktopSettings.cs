using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TheBrain.Core;
using TheBrain.Sys.Logging;
using VulcanShared;
using VulcanShared.Pages.ContentWindow;
using VulcanShared.Services;

namespace Deku.Services;

/// <summary>
/// The desktop host's own settings, kept as JSON in desktop-settings.json under the application data directory;
/// every change is written at once.
/// </summary>
public class DesktopSettings : IDeviceSettings
{
    private static readonly ILogger logger = LogManager.GetLogger("Deku.Services.DesktopSettings");

    private readonly object _lock = new();
    private readonly string _path;
    private readonly JObject _values;

    public DesktopSettings() : this(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WelreLio", "desktop-settings.json"))
    {
    }

    /// <summary>The settings of the app's data directory, the file the client's meta settings are read from.</summary>
    public DesktopSettings(CoreConfiguration config) : this(FilePath(config))
    {
    }

    public static string FilePath(CoreConfiguration config) => Path.Combine(config.ApplicationDataDirectory, "desktop-settings.json");

    public DesktopSettings(string path)
    {
        _path = path;
        try
        {
            _values = File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
        }
        catch (Exception exception)
        {
            logger.Warn(LogMessage.Create("Desktop settings unreadable, starting from defaults: " + exception.Message));
            _values = new JObject();
        }
    }

    public bool QuickCaptureHotkeyEnabled { get => Get(true); set => Set(value); }
    public string? QuickCaptureHotkeyAccelerator { get => Get<string?>(null); set => Set(value); }
    public bool QuickCaptureKeepInTray { get => Get(false); set => Set(value); }
    public bool QuickCaptureStartHiddenAtLogin { get => Get(false); set => Set(value); }
    public bool QuickCaptureTrayNoticeShown { get => Get(false); set => Set(value); }
    public List<string> LocalFilesRecentFiles { get => Get(new List<string>()); set => Set(value); }
    public string? LocalFilesLastSaveFolder { get => Get<string?>(null); set => Set(value); }

    public int TabPoolSize { get => Get(12); set => Set(value); }
    public bool AllowOfflineAccess { get => Get(true); set => Set(value); }

    /// <summary>The user whose layout is current; not kept over a restart, as every start runs as the local user (the account stand-in keeps no sign-in).</summary>
    public Guid LastUserId { get; set; } = TheBrain.Client.Model.Account.LOCAL_USER_ID;
    /// <summary>The version of the licence agreement the user accepted through its dialog; 0 when none was.</summary>
    public int EulaAcceptedVersion { get => Get(0); set => Set(value); }
    public bool RememberQuickThoughtsWindowPlaces { get => Get(true); set => Set(value); }
    public WindowScreenBounds? QuickThoughtsCaptureWindowBounds { get => Get<WindowScreenBounds?>(null); set => Set(value); }
    public bool StandaloneContentWindowsWithoutBrainWindow { get => Get(false, WithoutBrainWindowKey); set => Set(value, WithoutBrainWindowKey); }
    private const string WithoutBrainWindowKey = "standalonecontentwindows.withoutbrainwindow";

    /// <summary>The last user's window and tab layout, kept under that user too, for per-account restore.</summary>
    public List<PersistentWindowState>? PersistentApplicationState
    {
        get => GetPersistentApplicationState(LastUserId) ?? Get<List<PersistentWindowState>?>(null);
        set
        {
            Set(value);
            if (LastUserId != Guid.Empty)
                Set(value, nameof(PersistentApplicationState) + "." + LastUserId);
        }
    }

    public List<PersistentWindowState>? GetPersistentApplicationState(Guid userId) =>
        Get<List<PersistentWindowState>?>(null, nameof(PersistentApplicationState) + "." + userId);

    /// <summary>Reads the stored layout of the local user, whom the start runs as, through a setting reader, before the services are built.</summary>
    public static List<PersistentWindowState>? LoadPersistentApplicationStateDirect(Func<string, string?> readSetting)
    {
        var json = readSetting(nameof(PersistentApplicationState) + "." + TheBrain.Client.Model.Account.LOCAL_USER_ID) ?? readSetting(nameof(PersistentApplicationState));
        return string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<List<PersistentWindowState>>(json);
    }

    /// <summary>Every change is written at once; nothing waits.</summary>
    public Task FlushAsync() => Task.CompletedTask;

    private T Get<T>(T fallback, [CallerMemberName] string name = "")
    {
        lock (_lock)
        {
            return _values.TryGetValue(name, out var token) && token.Type != JTokenType.Null ? token.ToObject<T>()! : fallback;
        }
    }

    private void Set<T>(T value, [CallerMemberName] string name = "")
    {
        lock (_lock)
        {
            _values[name] = value is null ? JValue.CreateNull() : JToken.FromObject(value);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.WriteAllText(_path, _values.ToString(Formatting.Indented));
            }
            catch (Exception exception)
            {
                logger.Warn(LogMessage.Create("Desktop settings could not be saved: " + exception.Message));
            }
        }
    }
}
