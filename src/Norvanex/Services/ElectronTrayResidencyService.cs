/*
 * Keeps the desktop app resident in the system tray and applies the matching quit and
 * start-at-login behaviour from the stored desktop settings. ApplyAsync stores the two choices,
 * and ApplyCurrentSettingsAsync turns them into a shown or destroyed tray icon, the
 * quit-on-last-window flags and a login item. ApplyStartupStateAsync does the same at launch and
 * then hides the first window when the host reports a hidden launch. Launch details come from a
 * host hook and are cached for the run. Two static callbacks wired in the constructor keep the
 * tray's unsent-note badge current and show a one-time notice when the last main window closes to
 * the tray, with _trayVisible guarding all tray calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Deku.Services;
using ElectronNET.API;
using ElectronNET.API.Entities;
using Microsoft.Extensions.DependencyInjection;
using TheBrain.Sys;
using TheBrain.Sys.Logging;
using VulcanShared.QuickThoughts;

namespace Norvanex.Services
{
    /// <summary>
    /// Core tray-residency implementation, driven through ElectronNET's own managers
    /// (Electron.Tray, Electron.WindowManager.IsQuitOnWindowAllClosed, Electron.App.SetLoginItemSettings)
    /// with ElleVik's window registry (ElectronWindowManager) supplying the main window and the
    /// quick-capture window handles.
    ///
    /// The host hook autostart-getLaunchInfo tells whether the application was launched with --hidden
    /// or with quick-thought paths.
    /// </summary>
    public class ElectronTrayResidencyService : ITrayResidencyService
    {
        /// <summary>
        /// Static, so every instance of the service logs under the same logger name.
        /// </summary>
        private static readonly ILogger logger = LogManager.GetLogger("Norvanex.Services.ElectronTrayResidencyService");

        /// <summary>
        /// Shape of the host hook's reply; callers check Success and ignore the other fields when
        /// it is false.
        /// </summary>
        private class LaunchInfo
        {
            public bool Success { get; set; }
            public string? ExecPath { get; set; }
            public bool StartHidden { get; set; }
            public bool QuickThought { get; set; }
            public List<string>? QuickThoughtPaths { get; set; }
            public bool IsPackaged { get; set; }
            public string? Error { get; set; }
        }
        private readonly DesktopSettings _settings;
        private readonly ILocalizerSingleton _localizer;
        private readonly IServiceProvider _serviceProvider;
        // The launch info is fixed for the whole app run, so it's cached once fetched.
        private LaunchInfo? _launchInfo;
        /// <summary>
        /// True only after ShowTrayAsync fully succeeds; it makes showing idempotent and turns
        /// destroy, badge updates and the first-close notice into no-ops while no tray is up.
        /// </summary>
        private bool _trayVisible;

        public ElectronTrayResidencyService(DesktopSettings settings, ILocalizerSingleton localizer, IServiceProvider serviceProvider)
        {
            _settings = settings;
            _localizer = localizer;
            _serviceProvider = serviceProvider;
            // Both hooks are static members: the close callback is assigned and replaces any
            // earlier one, while the unsent-note handler is added to an event. The returned tasks
            // are discarded, and each target method catches its own Electron failures.
            ElectronWindowManager.OnResidentLastMainWindowClosed = () => _ = NotifyFirstCloseToTrayAsync();
            QuickCaptureBridge.UnsentNoteChanged += () => _ = ApplyUnsentBadgeAsync();
        }

        /// <summary>
        /// True on all three desktop platforms, so it is false only on any other OS.
        /// </summary>
        private static bool AutostartSupported => OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() || OperatingSystem.IsLinux();

        /// <summary>
        /// Reports the stored settings only, not whether a tray icon is actually showing right now.
        /// </summary>
        public Task<TrayResidencyStatus> GetStatusAsync()
            => Task.FromResult(new TrayResidencyStatus(
                _settings.QuickCaptureKeepInTray,
                _settings.QuickCaptureStartHiddenAtLogin,
                AutostartSupported));

        /// <summary>
        /// The settings are written before anything is applied, so they keep the requested values
        /// even if the tray cannot be shown.
        /// </summary>
        public async Task<TrayResidencyStatus> ApplyAsync(bool keepInTray, bool startHiddenAtLogin)
        {
            _settings.QuickCaptureKeepInTray = keepInTray;
            _settings.QuickCaptureStartHiddenAtLogin = startHiddenAtLogin;
            return await ApplyCurrentSettingsAsync();
        }

        public async Task ApplyStartupStateAsync()
        {
            await ApplyCurrentSettingsAsync();
            var info = await GetLaunchInfoAsync();
            // A failed or missing lookup leaves the startup window visible.
            if (info != null && info.Success && info.StartHidden)
            {
                logger.Info(LogMessage.Create("Launched with --hidden - hiding the startup window"));
                ElectronWindowManager.HideFirstWindow();
            }
        }

        public async Task<bool> LaunchedWithQuickThoughtAsync()
        {
            var info = await GetLaunchInfoAsync();
            return info != null && info.Success && info.QuickThought;
        }

        public async Task<List<string>> LaunchQuickThoughtPathsAsync()
        {
            var info = await GetLaunchInfoAsync();
            // Unlike the two methods above, Success is not checked here, so whatever paths the
            // hook returned are used; a null reply or null list gives an empty list.
            return info?.QuickThoughtPaths ?? new List<string>();
        }

        public async Task<TrayResidencyStatus> ApplyCurrentSettingsAsync()
        {
            var keepInTray = _settings.QuickCaptureKeepInTray;
            var startHiddenAtLogin = _settings.QuickCaptureStartHiddenAtLogin;

            // Stays false when keep-in-tray is on but no icon exists or showing it throws, so the
            // app then still quits when its last window closes.
            var trayActive = false;
            if (keepInTray)
            {
                trayActive = await ShowTrayAsync();
                // Create the hidden quick-thought window eagerly.
                ElectronWindowManager.EnsureQuickCaptureWindowAsync();
            }
            else
            {
                await DestroyTrayAsync();
            }

            // The last-window-closed rule: quit only when there is no tray to go back to.
            Electron.WindowManager.IsQuitOnWindowAllClosed = !trayActive;
            // ...and the host's fallback quit (main window closed with no tray) stands down too.
            ElectronWindowManager.KeepAliveInTray = trayActive;

            // Login-item handling runs whatever the tray outcome was.
            await ApplyAutostartAsync(startHiddenAtLogin);

            // The status echoes the settings, not trayActive, so a tray that failed to appear is
            // not reflected here.
            return new TrayResidencyStatus(keepInTray, startHiddenAtLogin, AutostartSupported);
        }

        // ------------------------------------------------------------------ tray ---

        private async Task<bool> ShowTrayAsync()
        {
            if (_trayVisible)
            {
                return true;
            }
            // Picks the icon variant for the current unsent state so the badge is right from the
            // first frame.
            var iconPath = ResolveTrayIconPath(unsent: QuickCaptureBridge.HasUnsentNote);
            if (iconPath == null)
            {
                logger.Warn(LogMessage.Create("Keep-in-tray is enabled but no tray icon was found under " + AppContext.BaseDirectory + " - not showing the tray, quit behavior unchanged"));
                return false;
            }
            try
            {
                await Electron.Tray.Show(iconPath, BuildMenuItems());
                await Electron.Tray.SetToolTip(TrayToolTip(QuickCaptureBridge.HasUnsentNote));
                if (!OperatingSystem.IsMacOS()) // macOS tray clicks pop the context menu
                {
                    // Subscribed once per show thanks to the _trayVisible guard; DestroyTrayAsync
                    // removes it under the same platform check.
                    Electron.Tray.OnClick += HandleTrayClick;
                }
                // Set only after every call above succeeded, so a throw from SetToolTip leaves the
                // flag false and a later show retries from scratch.
                _trayVisible = true;
                logger.Info(LogMessage.Create("Tray icon shown from " + iconPath));
                return true;
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create("Failed to show the tray icon: " + ex.Message));
                return false;
            }
        }

        private async Task DestroyTrayAsync()
        {
            if (!_trayVisible)
            {
                return;
            }
            // Cleared before the Electron calls, so even a failed destroy counts as hidden and the
            // next ShowTrayAsync tries again.
            _trayVisible = false;
            try
            {
                if (!OperatingSystem.IsMacOS())
                {
                    Electron.Tray.OnClick -= HandleTrayClick;
                }
                await Electron.Tray.Destroy();
            }
            catch (Exception ex)
            {
                logger.Warn(LogMessage.Create("Failed to destroy the tray icon: " + ex.Message));
            }
        }

        /// <summary>
        /// Labels are looked up each time the tray is shown, so the menu uses the localizer's
        /// strings at that moment.
        /// </summary>
        private MenuItem[] BuildMenuItems()
        {
            return new[]
            {
                new MenuItem { Label = L("TrayOpen"),            Click = () => ElectronWindowManager.ShowMainWindowAsync() },
                new MenuItem { Label = L("TrayNewQuickThought"), Click = () => ElectronWindowManager.ShowQuickCaptureWindowAsync() },
                new MenuItem { Type = MenuType.separator },
                new MenuItem { Label = L("TrayQuit"),            Click = () => _ = QuitAsync() },
            };
        }

        private void HandleTrayClick(TrayClickEventArgs args, ElectronNET.API.Entities.Rectangle bounds)
        {
            _ = ElectronWindowManager.ShowMainWindowAsync();
        }

        private async Task ApplyUnsentBadgeAsync()
        {
            if (!_trayVisible)
            {
                return;
            }
            var unsent = QuickCaptureBridge.HasUnsentNote;
            try
            {
                // When no icon resolves, the current image is kept but the tooltip is still
                // updated.
                var path = ResolveTrayIconPath(unsent);
                if (path != null)
                {
                    await Electron.Tray.SetImage(path);
                }
                await Electron.Tray.SetToolTip(TrayToolTip(unsent));
            }
            catch (Exception ex)
            {
                logger.Warn(LogMessage.Create("Failed to update the tray icon's unsent-note badge: " + ex.Message));
            }
        }

        /// <summary>
        /// Only the unsent tooltip is localized; the normal tooltip is a fixed literal.
        /// </summary>
        private string TrayToolTip(bool unsent) => unsent ? L("TrayUnsentTooltip") : "WelreLio";

        // -------------------------------------------------- first-close notice ---

        private async Task NotifyFirstCloseToTrayAsync()
        {
            // The notice appears at most once, tracked by QuickCaptureTrayNoticeShown, and never
            // on macOS or when no tray is showing.
            if (OperatingSystem.IsMacOS() || !_trayVisible || _settings.QuickCaptureTrayNoticeShown)
            {
                return;
            }
            try
            {
                var title = L("TrayNoticeTitle");
                var body = L("TrayNoticeBody");
                if (OperatingSystem.IsWindows())
                {
                    Electron.Tray.OnBalloonClick += HandleTrayNoticeClick;
                    await Electron.Tray.DisplayBalloon(new DisplayBalloonOptions
                    {
                        Title = title,
                        Content = body,
                        IconType = DisplayBalloonIconType.info,
                    });
                }
                else // Linux: a desktop notification instead of a balloon
                {
                    Electron.Notification.Show(new NotificationOptions(title, body)
                    {
                        OnClick = () => _ = ElectronWindowManager.ShowMainWindowAsync(),
                    });
                }
                // Set only after the display call returns without throwing, so a failed notice is
                // tried again on the next close.
                _settings.QuickCaptureTrayNoticeShown = true;
                logger.Info(LogMessage.Create("First close-to-tray notice shown"));
            }
            catch (Exception ex)
            {
                logger.Warn(LogMessage.Create("Failed to show the close-to-tray notice: " + ex.Message));
            }
        }

        private void HandleTrayNoticeClick()
        {
            _ = ElectronWindowManager.ShowMainWindowAsync();
        }

        // ------------------------------------------------------------- helpers ---

        private async Task QuitAsync()
        {
            // Cleared first so the host's keep-alive no longer holds the process open while the
            // windows close.
            ElectronWindowManager.KeepAliveInTray = false;
            try
            {
                await _serviceProvider.GetRequiredService<ElectronWindowManager>().CloseAllWindowsAndExitAsync();
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create("Tray quit failed: " + ex.Message));
            }
        }

        /// <summary>
        /// Every tray string lives under the "TrayResidency." key prefix, so L("TrayQuit") looks up
        /// "TrayResidency.TrayQuit".
        /// </summary>
        private string L(string id) => _localizer["TrayResidency." + id];

        /// <summary>
        /// Example on Windows with unsent true: tries tray/tray-icon-unsent.png, then
        /// tray/tray-icon-unsentTemplate.png; if neither exists, the recursive call tries
        /// tray-icon.png and tray-iconTemplate.png, then the app icon. The recursion is at most one
        /// level deep, because the neutral call never recurses.
        /// </summary>
        private static string? ResolveTrayIconPath(bool unsent)
        {
            var trayDir = Path.Combine(AppContext.BaseDirectory, "tray");
            var baseName = unsent ? "tray-icon-unsent" : "tray-icon";
            // Template images carry the "Template" suffix on macOS; other platforms take tray-icon*.png as-is.
            var candidates = OperatingSystem.IsMacOS()
                ? new[] { Path.Combine(trayDir, baseName + "Template.png"), Path.Combine(trayDir, baseName + ".png") }
                : new[] { Path.Combine(trayDir, baseName + ".png"), Path.Combine(trayDir, baseName + "Template.png") };
            var hit = candidates.FirstOrDefault(File.Exists);
            if (hit == null && unsent)
            {
                // A missing unsent variant falls back to the neutral icon rather than to the app icon.
                return ResolveTrayIconPath(unsent: false);
            }
            return hit ?? ResolveAppIconPath();
        }

        /// <summary>
        /// Returns the first of the two locations that exists, or null when neither does.
        /// </summary>
        private static string? ResolveAppIconPath()
        {
            var candidates = new[]
            {
                Path.Combine(AppContext.BaseDirectory, "icon.png"),
                Path.Combine(AppContext.BaseDirectory, ".electron", "icon.png"),
            };
            return candidates.FirstOrDefault(File.Exists);
        }

        // ------------------------------------------- start hidden at login ---

        private async Task ApplyAutostartAsync(bool startHiddenAtLogin)
        {
            // Autostart is supported on all three desktop platforms, so this exits only on any
            // other OS.
            if (!AutostartSupported)
            {
                return;
            }
            // Reuses the cached launch info, so the host hook is normally asked only once per run.
            var info = await GetLaunchInfoAsync();
            if (info == null || !info.Success)
            {
                logger.Warn(LogMessage.Create("Could not read the launch info from the host hook - start-hidden-at-login not applied"));
                return;
            }
            // The host's IsPackaged flag decides this, not the settings, so the choice stays
            // stored but is not registered.
            if (!info.IsPackaged)
            {
                // A dev run's host path must not be registered as a login item.
                logger.Info(LogMessage.Create($"Dev build - skipping start-hidden-at-login (wanted: {startHiddenAtLogin}, execPath: {info.ExecPath})"));
                return;
            }
            // Linux skips SetLoginItemSettings and manages its own entry file.
            if (OperatingSystem.IsLinux())
            {
                WriteLinuxAutostartEntry(startHiddenAtLogin, info.ExecPath);
                return;
            }
            try
            {
                // The one flag drives both OpenAtLogin and OpenAsHidden, and the --hidden argument
                // is what leads to StartHidden on the next launch.
                Electron.App.SetLoginItemSettings(new LoginSettings
                {
                    OpenAtLogin = startHiddenAtLogin,
                    OpenAsHidden = startHiddenAtLogin,
                    Args = new[] { "--hidden" },
                });
                logger.Info(LogMessage.Create($"Login item open-at-login set to {startHiddenAtLogin}"));
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create("Failed to update the login item: " + ex.Message));
            }
        }

        /// <summary>
        /// The entry's file name is fixed, so enabling twice overwrites one file and disabling
        /// deletes that same file.
        /// </summary>
        private const string LinuxAutostartFileName = "com.welrelio.norvanex.desktop";

        private static void WriteLinuxAutostartEntry(bool startHiddenAtLogin, string? execPath)
        {
            // On Linux the login item is written directly as an XDG autostart entry.
            var configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // An empty XDG_CONFIG_HOME is treated as unset, giving ~/.config/autostart as the
            // target folder.
            var configRoot = string.IsNullOrEmpty(configHome)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config")
                : configHome;
            var autostartDir = Path.Combine(configRoot, "autostart");
            var autostartFile = Path.Combine(autostartDir, LinuxAutostartFileName);
            try
            {
                if (!startHiddenAtLogin)
                {
                    // When the autostart folder exists, File.Delete does not throw for a missing
                    // file, so turning this off twice is harmless.
                    File.Delete(autostartFile);
                    logger.Info(LogMessage.Create("Removed the autostart entry " + autostartFile));
                    return;
                }
                if (string.IsNullOrEmpty(execPath))
                {
                    logger.Warn(LogMessage.Create("No Electron executable path - autostart entry not written"));
                    return;
                }
                // Creates the whole folder chain when needed and does nothing if it already
                // exists.
                Directory.CreateDirectory(autostartDir);
                // With no icon file found, a bare icon name is written instead of a path.
                var icon = ResolveAppIconPath() ?? "welrelio";
                // Under an AppImage, the APPIMAGE env var points at the actual image file to launch.
                var appImage = Environment.GetEnvironmentVariable("APPIMAGE");
                if (!string.IsNullOrEmpty(appImage))
                {
                    execPath = appImage;
                    // The icon also switches to the bare name, so the entry does not point at a
                    // file under the app's base directory.
                    icon = "welrelio";
                }
                // Exec is quoted so a path with spaces stays one argument; for example /opt/My
                // App/app gives Exec="/opt/My App/app" --hidden.
                var entry = string.Join("\n",
                    "[Desktop Entry]",
                    "Type=Application",
                    "Name=WelreLio",
                    "Exec=\"" + execPath + "\" --hidden",
                    "Icon=" + icon,
                    "Terminal=false",
                    "X-GNOME-Autostart-enabled=true",
                    ""); // trailing newline
                // Overwrites any existing entry, so a changed executable path is picked up on the
                // next enable.
                File.WriteAllText(autostartFile, entry);
                logger.Info(LogMessage.Create("Wrote the autostart entry " + autostartFile));
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create("Failed to update the autostart entry " + autostartFile + ": " + ex.Message));
            }
        }

        /// <summary>
        /// The ??= caches only a non-null reply: a null from the hook means the next call asks the
        /// hook again, while a reply with Success false stays cached for the run.
        /// </summary>
        private async Task<LaunchInfo?> GetLaunchInfoAsync()
            => _launchInfo ??= await HostHookHelper.CallAsync<LaunchInfo>(
                "autostart-getLaunchInfo", logger);
    }
}
