/*
 * Registers the quick capture accelerator as an Electron global shortcut from the stored settings,
 * and reports the enabled, accelerator and registration state. ApplyAsync stores new values and
 * then runs ApplyCurrentSettingsAsync. That method unregisters an outdated shortcut and returns
 * early when the hotkey is disabled or the run is an isolated development run. Otherwise it
 * registers a handler that shows the quick capture window. _registeredAccelerator records what
 * this instance registered, so a repeat call with unchanged settings does not register again. An
 * empty or blank stored accelerator falls back to Alt+Shift+U.
 */
using Deku.Services;
using VulcanShared.QuickThoughts;
using ElectronNET.API;
using TheBrain.Sys.Logging;

namespace Norvanex.Services;

/// <summary>
/// Owns the quick capture system hotkey for Electron: opens the hidden window and keeps
/// it loaded and ready. The hotkey can be disabled or rebound in Settings.
/// </summary>
public class ElectronQuickCaptureHotkeyService : IQuickCaptureHotkeyService
{
    private static readonly ILogger logger = LogManager.GetLogger("Norvanex.Services.ElectronQuickCaptureHotkeyService");

    /// <summary>
    /// Alt+Shift+U
    /// </summary>
    private const string DefaultHotkeyDefinition = "Alt+Shift+U";

    private readonly DesktopSettings _settings;
    /// <summary>
    /// Null when this instance holds no shortcut; set only after IsRegisteredAsync confirms the
    /// registration.
    /// </summary>
    private string? _registeredAccelerator;

    public ElectronQuickCaptureHotkeyService(DesktopSettings settings)
    {
        _settings = settings;
        // Hands the same settings object to the window manager's static property.
        ElectronWindowManager.QuickCaptureSettings = settings;
    }

    public string DefaultAccelerator => DefaultHotkeyDefinition;

    /// <inheritdoc/>
    public async Task<QuickCaptureHotkeyStatus> GetStatusAsync()
    {
        var accelerator = StoredAccelerator;
        var enabled = _settings.QuickCaptureHotkeyEnabled;
        // Reports registered only if this instance registered the current accelerator and Electron
        // still has it; short-circuiting skips the Electron call when the hotkey is disabled or
        // the accelerator differs.
        var registered = enabled && _registeredAccelerator == accelerator
            && await Electron.GlobalShortcut.IsRegisteredAsync(accelerator);
        return new QuickCaptureHotkeyStatus(enabled, accelerator, registered);
    }

    /// <inheritdoc/>
    public async Task<QuickCaptureHotkeyStatus> ApplyAsync(bool enabled, string accelerator)
    {
        if (string.IsNullOrWhiteSpace(accelerator))
        {
            accelerator = DefaultAccelerator;
        }

        _settings.QuickCaptureHotkeyEnabled = enabled;
        _settings.QuickCaptureHotkeyAccelerator = accelerator;
        return await ApplyCurrentSettingsAsync();
    }

    /// <inheritdoc/>
    public async Task<QuickCaptureHotkeyStatus> ApplyCurrentSettingsAsync()
    {
        var accelerator = StoredAccelerator;
        var enabled = _settings.QuickCaptureHotkeyEnabled;

        // Example: Alt+Shift+U is registered and the setting is now Alt+Shift+Q, so the old
        // shortcut is unregistered first. An unregister error is only logged, and the field is
        // cleared anyway.
        if (_registeredAccelerator is not null
            && (!enabled || _registeredAccelerator != accelerator))
        {
            try
            {
                Electron.GlobalShortcut.Unregister(_registeredAccelerator);
            }
            catch (Exception ex)
            {
                logger.Warn(LogMessage.Create($"Quick capture hotkey unregister failed: {ex.Message}"));
            }
            _registeredAccelerator = null;
        }

        if (!enabled)
        {
            return new QuickCaptureHotkeyStatus(false, accelerator, false);
        }

        // Keep the hidden window created and loaded; opening it is then near instantaneous.
        ElectronWindowManager.EnsureQuickCaptureWindowAsync();

        // A development run leaves the hotkey to the installed app: a globally registered
        // accelerator belongs to one process, so the installed app keeps it while both runs
        // are up.
        var registered = false;
        if (DevelopmentIsolation.IsIsolated)
        {
            logger.Info(LogMessage.Create(
                $"Quick capture hotkey {accelerator} is not registered, because this development run " +
                "leaves it to the installed app"));
            return new QuickCaptureHotkeyStatus(true, accelerator, false);
        }
        try
        {
            // Skips Register when this accelerator is already held, but still checks it again with
            // Electron.
            if (_registeredAccelerator != accelerator)
            {
                Electron.GlobalShortcut.Register(accelerator, () =>
                {
                    _ = ElectronWindowManager.ShowQuickCaptureWindowAsync();
                });
            }
            registered = await Electron.GlobalShortcut.IsRegisteredAsync(accelerator);
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Quick capture hotkey registration failed: {ex.Message}"));
        }

        // If registration failed or threw, the field is cleared so the next apply tries again.
        _registeredAccelerator = registered ? accelerator : null;
        logger.Info(LogMessage.Create($"Quick capture hotkey {accelerator} registered: {registered}"));
        return new QuickCaptureHotkeyStatus(true, accelerator, registered);
    }

    /// <summary>
    /// Falls back to the default when the setting is null, empty or whitespace.
    /// </summary>
    private string StoredAccelerator =>
        string.IsNullOrWhiteSpace(_settings.QuickCaptureHotkeyAccelerator)
            ? DefaultAccelerator
            : _settings.QuickCaptureHotkeyAccelerator;
}
