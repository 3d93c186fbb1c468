using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TheBrain.Sys.Logging;
using VulcanShared.Services;

namespace Deku.Services;

/// <summary>
/// The desktop host's own settings, kept as JSON in desktop-settings.json under the application data directory;
/// every change is written at once.
/// </summary>
public class DesktopSettings
{
    private static readonly ILogger logger = LogManager.GetLogger("Deku.Services.DesktopSettings");

    private readonly object _lock = new();
    private readonly string _path;
    private readonly JObject _values;

    public DesktopSettings() : this(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WelreLio", "desktop-settings.json"))
    {
    }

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
    public bool RememberQuickThoughtsWindowPlaces { get => Get(true); set => Set(value); }
    public WindowScreenBounds? QuickThoughtsCaptureWindowBounds { get => Get<WindowScreenBounds?>(null); set => Set(value); }
    public List<string> LocalFilesRecentFiles { get => Get(new List<string>()); set => Set(value); }
    public string? LocalFilesLastSaveFolder { get => Get<string?>(null); set => Set(value); }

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
