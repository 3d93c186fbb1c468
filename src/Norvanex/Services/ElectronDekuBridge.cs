/*
 * Adapts the Deku host interface to an Electron desktop shell: title-bar styling, clipboard
 * access, PDF export and printing, save dialogs, dev tools, a splash window and always-on-top
 * toggling. Most members delegate to injected services, to static ElectronWindowManager helpers,
 * or to named host hooks that receive JSON through HostHookHelper. Two concurrent dictionaries
 * keyed by window id carry per-window state between calls: the theme last applied by
 * UpdateWindowSystemBarsAsync and the dark-mode flag from SetWindowDarkMode. GetTitleBarColors
 * reads both, so a window's title bar only follows its own theme once that theme has been
 * recorded. Title-bar work branches on the operating system: Windows gets overlay colors and
 * height, macOS gets window-button positions, and other systems get no title-bar call.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json;
using Deku.Services;
using Deku.Services.Controls.Dialogs;
using ElectronNET.API;
using ElectronNET.API.Entities;
using Keza.View;
using TheBrain.Client;
using TheBrain.Core.Model;
using TheBrain.Sys.Logging;
using Venus.Model;
using VulcanShared.Model;
using VulcanShared.Services;

namespace Norvanex.Services
{
    public class ElectronDekuBridge : IDekuBridge
    {
        private static readonly ILogger Logger = LogManager.GetLogger("Norvanex.Services.ElectronDekuBridge");

        private IClipboardService _clipboardService;
        private ElectronPdfExporter _pdfExporter;
        private VulcanClientInfo _clientInfo;
        private ElectronTitleBarService _titleBarService;
        private ElectronGlobalWebViewPoolManager _poolManager;
        private ElectronWindowManager _windowManager;
        private DevToolsAccessService _devToolsAccessService;
        private ElectronWindowStateService _windowStateService;
        private CoreSettings _coreSettings;

        // Track themes and dark mode state per window for dialog title bar theming
        private readonly ConcurrentDictionary<int, Theme> _windowThemes = new();
        /// <summary>
        /// Written only by SetWindowDarkMode and read only in the last branch of GetTitleBarColors,
        /// where no stored theme decides the colors.
        /// </summary>
        private readonly ConcurrentDictionary<int, bool> _windowIsDark = new();

        /// <summary>
        /// Every dependency is stored exactly as passed; nothing is checked here, so a missing
        /// service only shows up when a member that uses it is called.
        /// </summary>
        public ElectronDekuBridge(IClipboardService clipboardService, ElectronPdfExporter pdfExporter, VulcanClientInfo clientInfo,
            ElectronTitleBarService titleBarService, ElectronGlobalWebViewPoolManager poolManager,
            ElectronWindowManager windowManager, DevToolsAccessService devToolsAccessService,
            ElectronWindowStateService windowStateService, CoreSettings coreSettings)
        {
            _clipboardService = clipboardService;
            _pdfExporter = pdfExporter;
            _clientInfo = clientInfo;
            _titleBarService = titleBarService;
            _poolManager = poolManager;
            _windowManager = windowManager;
            _devToolsAccessService = devToolsAccessService;
            _windowStateService = windowStateService;
            _coreSettings = coreSettings;
        }

        /// <summary>
        /// Returns the proxy service's task unchanged, so callers await the actual configuration
        /// work.
        /// </summary>
        public Task ApplyProxySettingsAsync() => ElectronProxyService.ApplyProxyConfigurationAsync(_coreSettings);

        public Task ShowLicenseAgreementAsync(HostedDialogService hostedDialogs) => EulaContent.ShowViewerAsync(hostedDialogs);

        /// <summary>
        /// A null or empty title is ignored. A windowId of 0 makes the predicate true for every
        /// window, so the first valid window is retitled; any other id must match exactly, and an
        /// unknown id changes nothing.
        /// </summary>
        public void UpdateTitleBar(string title, int windowId = 0)
        {
            if (!string.IsNullOrEmpty(title))
            {
                var window = ElectronWindowManager.ValidBrowserWindows.FirstOrDefault(w => windowId == 0 || w.Id == windowId);
                window?.SetTitle(title);
            }
        }

        /// <summary>
        /// Reapplies title-bar layout to every open window after the user's title-bar settings
        /// change. The overlay, button-position and toolbar-height calls are discarded tasks, so
        /// this method returns before they complete.
        /// </summary>
        public void TitleBarSettingsChanged()
        {
            // The window list is copied first, so the loop works over a fixed snapshot.
            var windows = ElectronWindowManager.ValidBrowserWindows.ToList();

            if (OperatingSystem.IsWindows())
            {
                var height = GetTitleBarHeight();

                foreach (var w in windows)
                {
                    // A window with no recorded theme leaves theme null, which GetTitleBarColors
                    // treats as having no theme data.
                    _windowThemes.TryGetValue(w.Id, out var theme);
                    var (bg, symbol) = GetTitleBarColors(theme, w.Id);
                    _ = _titleBarService.SetTitleBarOverlayAsync(bg, symbol, height, w);
                }
            }
            else if (OperatingSystem.IsMacOS())
            {
                var (x, y) = GetTrafficLightPosition();

                foreach (var w in windows)
                {
                    _ = _titleBarService.SetWindowButtonPositionAsync(x, y, w);
                }
            }

            // The toolbar height is sent on every operating system, including ones that get no
            // title-bar call above.
            var toolbarHeight = GetToolbarHeight();
            _ = _poolManager.SetToolbarHeightAsync(toolbarHeight);
        }

        /// <summary>
        /// 48 for a tall title bar and 32 otherwise; this is separate from the overlay height,
        /// which ElectronTitleBarService computes.
        /// </summary>
        private int GetToolbarHeight()
        {
            return _clientInfo.UserSettings.TallTitleBar ? 48 : 32;
        }

        public void TitleBarWidgetRectsChanged(Guid brainTabId, WidgetRectsData[] elements, double zoomFactor)
        {
            // Windows-only mouse positioning telemetry; no-op on macOS/Linux.
        }

        /// <summary>
        /// A positive windowId restyles only that window, using the passed theme; an unknown id
        /// does nothing. Zero or a negative id restyles every window.
        /// </summary>
        public async Task SetSystemBarsAsync(Theme? theme = null, int windowId = 0)
        {
            // On Electron, we apply title bar settings to all windows
            // since native title bars are shared across the app
            if (windowId > 0)
            {
                var window = ElectronWindowManager.ValidBrowserWindows.FirstOrDefault(w => w.Id == windowId);
                if (window != null)
                {
                    await UpdateWindowSystemBarsAsync(window, theme);
                }
            }
            else
            {
                // Apply to all windows
                var windows = ElectronWindowManager.ValidBrowserWindows.ToList();
                foreach (var window in windows)
                {
                    _windowThemes.TryGetValue(window.Id, out var storedTheme);
                    // A window's stored theme wins over the argument, so the argument only reaches
                    // windows with no entry yet. Example: window 3 has stored theme A and window 5
                    // has none; a call with theme B keeps A for window 3 and gives B to window 5,
                    // which then records B.
                    await UpdateWindowSystemBarsAsync(window, storedTheme ?? theme);
                }
            }
        }

        private async Task UpdateWindowSystemBarsAsync(BrowserWindow window, Theme? theme)
        {
            // The theme is recorded before any styling and on every operating system, even when it
            // is null. Later calls such as TitleBarSettingsChanged and
            // GetCurrentTitleBarColorAsync reuse it. A stored null makes the lookup in
            // SetSystemBarsAsync yield null, so the passed theme is used for that window.
            _windowThemes[window.Id] = theme!;

            if (OperatingSystem.IsWindows())
            {
                var (backgroundColor, symbolColor) = GetTitleBarColors(theme, window.Id);
                var height = GetTitleBarHeight();

                await _titleBarService.SetTitleBarOverlayAsync(backgroundColor, symbolColor, height, window);
            }
            else if (OperatingSystem.IsMacOS())
            {
                var (x, y) = GetTrafficLightPosition();
                await _titleBarService.SetWindowButtonPositionAsync(x, y, window);
            }
            // Linux: no custom title bar support yet
        }

        /// <summary>
        /// Overlay height comes from ElectronTitleBarService, using the tall-title-bar user
        /// setting.
        /// </summary>
        private int GetTitleBarHeight()
        {
            return ElectronTitleBarService.GetOverlayHeight(_clientInfo.UserSettings.TallTitleBar);
        }

        /// <summary>
        /// Used only on macOS, where these values go to SetWindowButtonPositionAsync.
        /// </summary>
        private (int x, int y) GetTrafficLightPosition()
        {
            // Horizontal offset from left edge, vertical offset depends on title bar height
            return _clientInfo.UserSettings.TallTitleBar ? (8, 15) : (8, 7);
        }

        public async Task<string> GetCurrentTitleBarColorAsync()
        {
            // Return the title bar background color of the currently focused window
            var focusedWindow = await ElectronWindowManager.GetFocusedWindowAsync();
            // With no focused window the id is 0. Id 0 is excluded from the dark-mode lookup, so
            // the color then comes from the user's window-theme setting, or from the dark
            // fallback.
            var windowId = focusedWindow?.Id ?? 0;
            _windowThemes.TryGetValue(windowId, out var theme);
            var (bg, _) = GetTitleBarColors(theme, windowId);

            return bg;
        }

        /// <summary>
        /// This only records the flag; no title bar is restyled until the next call that computes
        /// colors.
        /// </summary>
        public void SetWindowDarkMode(int windowId, bool isDark)
        {
            _windowIsDark[windowId] = isDark;
        }

        /// <summary>
        /// The branches are checked in order. If the setting is System and a theme is given, the
        /// colors are derived from that theme. Light and Dark each return their fixed pair. In any
        /// other case, the light pair is used only when a positive windowId has a recorded
        /// dark-mode flag of false; otherwise the dark fallback stays. Example: with the System
        /// setting, a null theme and SetWindowDarkMode(4, false) earlier, window 4 gets the light
        /// pair, while window 0 gets the dark fallback.
        /// </summary>
        private (string backgroundColor, string symbolColor) GetTitleBarColors(Theme? theme, int windowId = 0)
        {
            // Fallback to dark mode
            var backgroundColor = "#05080e";
            var symbolColor = "#727f98";

            var windowTheme = _clientInfo.UserSettings.DekuWindowTheme;

            if (windowTheme == WindowTheme.System && theme != null)
            {
                // The title-bar background is a surface color computed from the theme's background
                // channels and then hex-encoded. The symbol color is the theme's text color,
                // hex-encoded unchanged.
                var (titleBgR, titleBgG, titleBgB) = OklchColorUtils.CalculateSurface1(
                    theme.BackgroundColor.Red,
                    theme.BackgroundColor.Green,
                    theme.BackgroundColor.Blue);

                backgroundColor = OklchColorUtils.RgbToHex(titleBgR, titleBgG, titleBgB);
                symbolColor = OklchColorUtils.RgbToHex(theme.TextColor.Red, theme.TextColor.Green, theme.TextColor.Blue);
            }
            else if (windowTheme == WindowTheme.Light)
            {
                backgroundColor = "#e7e5eb";
                symbolColor = "#626a7b";
            }
            else if (windowTheme == WindowTheme.Dark)
            {
                backgroundColor = "#05080e";
                symbolColor = "#727f98";
            }
            // System theme without stored theme data — check dark mode state directly
            else if (windowId > 0 && _windowIsDark.TryGetValue(windowId, out var isDark) && !isDark)
            {
                backgroundColor = "#e7e5eb";
                symbolColor = "#626a7b";
            }

            return (backgroundColor, symbolColor);
        }

        public Task StartNativeFileDragAsync(string path, double pointerScreenX, double pointerScreenY)
        {
            // Native file drag not implemented for Electron/Linux
            return Task.CompletedTask;
        }

        public Task StartNativeFolderDragAsync(string path, double pointerScreenX, double pointerScreenY)
        {
            // Native folder drag not implemented for Electron/Linux
            return Task.CompletedTask;
        }

        public Task StartNativeUrlDragAsync(string url, double pointerScreenX, double pointerScreenY)
        {
            // Native URL drag not implemented for Electron/Linux
            return Task.CompletedTask;
        }

        public Task<string?> GetDropTargetAtPositionAsync(double clientX, double clientY)
        {
            // Drop target detection generally happens in the browser
            // For now, return null - the browser will handle it
            return Task.FromResult<string?>(null);
        }

        public Task HandleNativeDropAsync(string dropDataJson, string targetInfoJson)
        {
            // Native drop handling not implemented for Electron/Linux
            return Task.CompletedTask;
        }

        /// <summary>
        /// Like most clipboard members here, this passes the service's task straight through, so
        /// any failure reaches the caller.
        /// </summary>
        public Task<bool> HasImageInClipboardAsync()
        {
            return _clipboardService.HasImageAsync();
        }

        public Task<byte[]> GetClipboardImageAsync()
        {
            return _clipboardService.GetImageAsync();
        }

        public Task<bool> SetClipboardDataAsync(string formatId, byte[] data)
        {
            return _clipboardService.SetDataAsync(formatId, data);
        }

        /// <summary>
        /// This is the only clipboard member that catches exceptions: a failure is logged and
        /// reported as false. The service takes its arguments in a different order (text, html,
        /// formatId, data).
        /// </summary>
        public async Task<bool> SetClipboardAllFormatsAsync(string formatId, byte[] data, string text, string? html = null)
        {
            try
            {
                return await _clipboardService.SetAllFormatsAsync(text, html, formatId, data);
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create($"Failed to set clipboard all formats: {ex.Message}"));
                return false;
            }
        }

        public Task<bool> ClipboardContainsFormatAsync(string formatId)
        {
            return _clipboardService.ContainsFormatAsync(formatId);
        }

        public Task<byte[]> GetClipboardDataAsync(string formatId)
        {
            return _clipboardService.GetDataAsync(formatId);
        }

        public async Task<bool> HasFilesInClipboardAsync()
        {
            return await _clipboardService.HasFilesAsync();
        }

        /// <summary>
        /// Returns null, not an empty array, when the service reports no paths.
        /// </summary>
        public async Task<ClipboardFileInfo[]?> GetClipboardFilesAsync()
        {
            var filePaths = await _clipboardService.GetFilePathsAsync();
            if (filePaths == null || filePaths.Length == 0)
                return null;

            var results = new List<ClipboardFileInfo>();
            foreach (var path in filePaths)
            {
                // Each path is classified at call time. A path that is a file, or that no longer
                // exists, is reported as not a directory.
                var isDirectory = Directory.Exists(path);
                results.Add(new ClipboardFileInfo(path, isDirectory));
            }

            return results.ToArray();
        }

        /// <summary>
        /// Both page-number capabilities are reported as true unconditionally.
        /// </summary>
        public bool SupportsPdfPageNumbers => true;
        public bool SupportsPdfContentsPageNumbers => true;

        public Task<string?> ExportNotesToPdfAsync(
            string htmlContent,
            string fileName,
            NoteExportOptions options,
            IProgress<NoteExportProgress>? progress = null)
        {
            // The returned value is the exporter's own result, a path or null.
            return _pdfExporter.ExportAsync(htmlContent, fileName, options, progress);
        }

        /// <summary>
        /// The parent window is found, a single-extension filter is built, the save dialog is
        /// shown, and the text is written as UTF-8. The method returns null when there is no
        /// window, when the dialog is dismissed, or on any exception (which is logged). On success
        /// it returns the chosen path.
        /// </summary>
        public async Task<string?> SaveTextToFileAsync(string content, string fileName, string fileExtension)
        {
            try
            {
                // Get the parent window for the dialog
                var parentWindow = await ElectronWindowManager.GetDialogParentWindowAsync();

                if (parentWindow == null)
                {
                    Logger.Error(LogMessage.Create("No window available for save dialog"));
                    return null;
                }

                // Determine file type name and extension
                var upperExt = fileExtension.ToUpperInvariant();
                // Example: "md" becomes "MD", giving "Markdown Files" and the dialog title "Save
                // Markdown". An unlisted "yaml" becomes "YAML Files" and "Save YAML".
                var typeName = upperExt switch
                {
                    "HTML" => "HTML Files",
                    "HTM" => "HTML Files",
                    "MD" => "Markdown Files",
                    "TXT" => "Text Files",
                    "JSON" => "JSON Files",
                    "XML" => "XML Files",
                    "CSS" => "CSS Files",
                    "JS" => "JavaScript Files",
                    _ => $"{fileExtension.ToUpperInvariant()} Files"
                };

                // DefaultPath and the filter extension keep the caller's original casing; only the
                // type name uses the upper-cased form. Example: "notes" with "md" gives the
                // default path "notes.md".
                var options = new SaveDialogOptions
                {
                    Title = $"Save {typeName.Replace(" Files", "")}",
                    DefaultPath = $"{fileName}.{fileExtension}",
                    Filters = new FileFilter[]
                    {
                        new FileFilter
                        {
                            Name = typeName,
                            Extensions = new[] { fileExtension }
                        }
                    }
                };

                var savePath = await Electron.Dialog.ShowSaveDialogAsync(parentWindow, options);

                // A null or empty path means the dialog was dismissed, and nothing is written.
                if (string.IsNullOrEmpty(savePath))
                {
                    return null;
                }

                // An existing file at the chosen path is overwritten.
                await File.WriteAllTextAsync(savePath, content, System.Text.Encoding.UTF8);
                Logger.Info(LogMessage.Create($"File saved successfully to: {savePath}"));

                return savePath;
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create($"Failed to save file: {ex.Message}"));
                return null;
            }
        }

        public bool IsDevToolsAccessEnabled => _devToolsAccessService.IsDevToolsEnabled;

        public string? DevToolsTimeRemaining => _devToolsAccessService.TimeRemaining;

        /// <summary>
        /// Success is decided entirely by the access service; this member only forwards the result.
        /// </summary>
        public bool TryEnableDevToolsAccess(string userEmail, string password)
            {
                return _devToolsAccessService.TryEnableDevTools(userEmail, password);
            }

            public string GenerateDevToolsPassword(string userEmail)
            {
                return DevToolsAccessService.GeneratePassword(userEmail);
            }

            public async Task OpenMainWindowDevToolsAsync()
            {
                var focusedWindow = await ElectronWindowManager.GetFocusedWindowAsync();
                // With no focused window the id is null, and the request is still sent with
                // windowId null; the hook's reply is not read.
                var windowId = focusedWindow?.Id;
                var request = new { windowId };
                var requestJson = JsonSerializer.Serialize(request);

                await HostHookHelper.CallAsync<DevToolsResult>("devtools-openMainWindow", Logger, requestJson);
            }

            /// <summary>
            /// Returns silently when there is no focused window, no pool manager for it, or no
            /// active slot. Otherwise it sends the active slot's browser view id to the hook.
            /// </summary>
            public async Task OpenActiveTabDevToolsAsync()
            {
                var focusedWindow = await ElectronWindowManager.GetFocusedWindowAsync();
                if (focusedWindow == null)
                    return;

                var poolManager = _poolManager.GetWindowPoolManager(focusedWindow.Id);
                var activeSlot = poolManager?.GetActiveSlot();
                if (activeSlot == null)
                    return;

                var request = new { browserViewId = activeSlot.BrowserViewId };
                var requestJson = JsonSerializer.Serialize(request);

                await HostHookHelper.CallAsync<DevToolsResult>("devtools-openBrowserView", Logger, requestJson);
            }

            /// <summary>
            /// Focuses the first valid window, which is not necessarily the one last used, and
            /// completes synchronously.
            /// </summary>
            public Task FocusWebViewAsync()
            {
                var window = ElectronWindowManager.ValidBrowserWindows.FirstOrDefault();
                window?.Focus();
                return Task.CompletedTask;
            }

            /// <summary>
            /// A null, empty or whitespace URL returns false without calling the shell. Otherwise
            /// the method returns true once the shell call has been awaited.
            /// </summary>
            public async Task<bool> OpenUrlExternallyAsync(string url)
            {
                if (string.IsNullOrWhiteSpace(url))
                    return false;

                await Electron.Shell.OpenExternalAsync(url);
                return true;
            }

            #region Printing

            /// <summary>
            /// Never returns null: no window, no printers and any exception all give an empty
            /// array, and failures are logged.
            /// </summary>
            public async Task<PrinterInfo[]> GetPrintersAsync()
            {
                try
                {
                    var parentWindow = await ElectronWindowManager.GetDialogParentWindowAsync();
                    if (parentWindow == null)
                    {
                        Logger.Error(LogMessage.Create("No window available for getting printers"));
                        return Array.Empty<PrinterInfo>();
                    }

                    var printers = await parentWindow.WebContents.GetPrintersAsync();
                    if (printers == null || printers.Length == 0)
                        return Array.Empty<PrinterInfo>();

                    // A null Name becomes an empty string, and an empty DisplayName falls back to
                    // Name. Example: a printer named "Office" with an empty display name is listed
                    // as "Office" for both.
                    return printers.Select(p => new PrinterInfo
                    {
                        Name = p.Name ?? "",
                        DisplayName = string.IsNullOrEmpty(p.DisplayName) ? (p.Name ?? "") : p.DisplayName,
                        IsDefault = p.IsDefault
                    }).ToArray();
                }
                catch (Exception ex)
                {
                    Logger.Error(LogMessage.Create($"Failed to get printers: {ex.Message}"));
                    return Array.Empty<PrinterInfo>();
                }
            }

            /// <summary>
            /// Returns true only when the host reports Success true. A null reply, a false reply or
            /// any exception gives false, and the reply's error text or the exception message is
            /// logged.
            /// </summary>
            public async Task<bool> PrintNotesAsync(string htmlContent, NotePrintOptions options)
            {
                try
                {
                    // Print involves writing a temp file, loading the print view,
                    // waiting for images, calling webContents.print(), and waiting for
                    // Chrome to finish spooling data from the temp file. Large documents
                    // need more time for the spool step. Use a generous 60s timeout so
                    // the bridge doesn't resolve before printing actually completes.
                    var printTimeout = TimeSpan.FromSeconds(60);

                    // The anonymous object's property names become the JSON names that the
                    // print-notes hook receives. A null PageSize is sent as "Letter".
                    var printOptionsJson = JsonSerializer.Serialize(new
                    {
                        printerName = options.PrinterName,
                        pageSize = options.PageSize ?? "Letter",
                        landscape = options.Landscape,
                        marginTop = options.MarginTop,
                        marginRight = options.MarginRight,
                        marginBottom = options.MarginBottom,
                        marginLeft = options.MarginLeft,
                        scale = options.Scale,
                        printBackground = options.PrintBackground,
                        color = options.Color,
                        copies = options.Copies,
                    });

                    // Write HTML to a temp file to avoid URL size limits with large
                    // exports that may contain base64 images.
                    var htmlFilePath = await ElectronPdfExporter.WriteHtmlToTempFileAsync(htmlContent);
                    try
                    {
                        // The hook receives the temp file path first, then the options JSON.
                        var result = await HostHookHelper.CallAsync<PrintResult>("print-notes", printTimeout,
                            Logger, htmlFilePath, printOptionsJson);

                        if (result?.Success == true)
                        {
                            Logger.Info(LogMessage.Create("Print job submitted successfully"));
                            return true;
                        }

                        if (!string.IsNullOrEmpty(result?.Error))
                            Logger.Error(LogMessage.Create($"Print error: {result.Error}"));

                        return false;
                    }
                    finally
                    {
                        // The temp file is removed in the finally block, after the hook returns or
                        // throws, so it exists for the whole print call.
                        ElectronPdfExporter.TryDeleteTempFile(htmlFilePath);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(LogMessage.Create($"Failed to print: {ex.Message}"));
                    return false;
                }
            }

            #endregion

            #region Splash Screen

            /// <summary>
            /// Picks the first candidate path that exists. If none exists, the method logs the
            /// paths it tried and returns without creating a window.
            /// </summary>
            public async Task OpenSplashWindowAsync()
            {
                // Find splash.html — try .electron/ first (dev mode, not in build output by default),
                // then the root directory (in build output, copied via CopyToOutputDirectory)
                string[] candidates =
                [
                    Path.Combine(AppContext.BaseDirectory, ".electron", "splash.html"),
                    Path.Combine(AppContext.BaseDirectory, "splash.html"),
                ];

                var splashPath = candidates.FirstOrDefault(File.Exists);
                if (splashPath == null)
                {
                    Logger.Error(LogMessage.Create($"OpenSplashWindow: splash.html not found (looked in: {string.Join(", ", candidates)})"));
                    return;
                }

                var windowOptions = new BrowserWindowOptions
                {
                    Width = 800,
                    Height = 600,
                    Center = true,
                    Transparent = true,
                    Frame = false,
                    Resizable = false,
                    AlwaysOnTop = true,
                    Show = true,
                    Title = "WelreLio Splash (preview)",
                    IsRunningBlazor = false,
                };

                // The window starts on a placeholder URL; the next step replaces that page with
                // the splash file.
                var window = await Electron.WindowManager.CreateWindowAsync(windowOptions, "http://localhost");

                // Load splash.html directly via file:// URL
                await window.WebContents.LoadURLAsync(new Uri(splashPath).AbsoluteUri);

                window.Show();
            }

            #endregion

            /// <summary>
            /// Reads the focused window's current state, inverts it and applies it. The new value
            /// is recorded in the window state service under the window id, and then the window
            /// manager is asked to persist application state. Does nothing when no window is
            /// focused.
            /// </summary>
            public async Task ToggleAlwaysOnTopAsync()
            {
                var window = await ElectronWindowManager.GetFocusedWindowAsync();
                if (window == null) return;

                var isAlwaysOnTop = await window.IsAlwaysOnTopAsync();
                var newState = !isAlwaysOnTop;
                window.SetAlwaysOnTop(newState);

                _windowStateService.SetAlwaysOnTop(window.Id, newState);
                _windowManager.PersistApplicationState();
            }

            /// <summary>
            /// Reply shape for the dev-tools host hooks.
            /// </summary>
            private class DevToolsResult
            {
                public bool Success { get; set; }
                public string? Error { get; set; }
            }

            /// <summary>
            /// Reply shape for the print-notes hook: Success decides PrintNotesAsync's result, and
            /// Error is only logged.
            /// </summary>
            private class PrintResult
            {
                public bool Success { get; set; }
                public string? Error { get; set; }
            }
    }
}
