// Stand-in for ElectronNET.API.HostHook: answers the app's Electron-side scripts (host hooks) from in-memory state.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ElectronNET.API.Entities;

namespace ElectronNET.API;

public class HostHook
{
    private static readonly JsonSerializerOptions _jsonOptions = new() { PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    // Work of a renderer, a printer or the OS: a host without that ability answers null.
    private static readonly HashSet<string> _unanswered =
    [
        "print-notes", "pdf-export", "note-html", "browserView-capturePage", "webembed-findInPage",
        "webembed-waitForFindEvents", "webembed-stopFindInPage", "devtools-openBrowserView", "devtools-openMainWindow",
        "dragFeedback-start", "dragFeedback-stop", "lightweight-edit",
    ];

    private static readonly ConcurrentDictionary<string, Func<object[], object?>> _handlers = new();
    private readonly ConcurrentDictionary<string, byte[]> _clipboard = new();
    private readonly ConcurrentDictionary<string, WebView> _views = new();
    private readonly ConcurrentDictionary<string, object[]> _lastCalls = new();
    private readonly ConcurrentQueue<object> _navigationEvents = new();
    private int _lastPoolViewId;
    private string[] _launchFiles = [];

    /// <summary>The clipboard, by format ("text/plain", "text/html", "image/png" or a custom one).</summary>
    public IReadOnlyDictionary<string, byte[]> Clipboard => _clipboard;

    /// <summary>The web views that pool-* and webembed-* made, by view id.</summary>
    public IReadOnlyDictionary<string, WebView> Views => _views;

    /// <summary>The existing files named on the launch's command line, held until they are handed to the app (set by UseElectron).</summary>
    internal void HoldLaunchFiles(IEnumerable<string> args) => _launchFiles = args.Where(File.Exists).Select(Path.GetFullPath).ToArray();

    /// <summary>The arguments of the last call of each channel.</summary>
    public IReadOnlyDictionary<string, object[]> LastCalls => _lastCalls;

    /// <summary>Lets a test stand in for the Electron-side script of a channel (null removes it).</summary>
    public static void Handle(string channel, Func<object[], object?>? handler)
    {
        if (handler == null) _handlers.TryRemove(channel, out _);
        else _handlers[channel] = handler;
    }

    /// <summary>The answer crosses as JSON, as it does from the host; a channel without a host ability gives default.</summary>
    public Task<T> CallAsync<T>(string socketEventName, params object[] arguments)
    {
        _lastCalls[socketEventName] = arguments;
        var answer = _handlers.TryGetValue(socketEventName, out var handler) ? handler(arguments)
            : _unanswered.Contains(socketEventName) ? null : Answer(socketEventName, arguments.Select(ToJson).ToArray());
        return Task.FromResult(answer == null ? default! : JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(answer, _jsonOptions), _jsonOptions)!);
    }

    private object? Answer(string channel, JsonNode?[] args) => channel switch
    {
        _ when channel.StartsWith("norvanex-clipboard-") => ClipboardHook(channel["norvanex-clipboard-".Length..], args),
        _ when channel.StartsWith("window-") || channel.StartsWith("lightweight-") => WindowHook(channel, args),
        _ when channel.StartsWith("pool-") || channel.StartsWith("webembed-") || channel.StartsWith("browserView-") => ViewHook(channel, args),
        "cursor-getPosition" => new { Success = true, X = 960.0, Y = 540.0 },
        // A .brz opens in the brain window, so only other files keep that window waiting.
        "localfiles-hasPending" => new { Success = true, HasPending = _launchFiles.Any(f => !f.EndsWith(".brz", StringComparison.OrdinalIgnoreCase)) },
        "quickcapture-setShowUrl" => HandLaunchFiles(args.ElementAtOrDefault(2)?.ToString()),
        "proxy-configure" => new { Success = true, Applied = true },
        "autostart-getLaunchInfo" => new
        {
            Success = true,
            ExecPath = Environment.ProcessPath,
            StartHidden = Environment.GetCommandLineArgs().Contains("--hidden"),
            IsPackaged = ElectronNetRuntime.StartupMethod is Runtime.Data.StartupMethod.PackagedDotnetFirst or Runtime.Data.StartupMethod.PackagedElectronFirst,
        },
        _ => new { Success = true },
    };

    /// <summary>Once the app has pushed its URL for opening local files, the launch's files are posted to it, once.</summary>
    private object HandLaunchFiles(string? openLocalFilesUrl)
    {
        var files = Interlocked.Exchange(ref _launchFiles, []);
        if (files.Length > 0 && openLocalFilesUrl != null)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, openLocalFilesUrl) { Content = new StringContent(JsonSerializer.Serialize(files), Encoding.UTF8, "application/json") };
            request.Headers.UserAgent.ParseAdd("Electron/38.0.0");
            _ = new HttpClient().SendAsync(request);
        }
        return new { Success = true };
    }

    private object ClipboardHook(string action, JsonNode?[] args)
    {
        string Arg(int i) => args.ElementAtOrDefault(i)?.ToString() ?? string.Empty;
        byte[] ReadFile(string path, bool delete)
        {
            var bytes = File.ReadAllBytes(path);
            if (delete) File.Delete(path);
            return bytes;
        }
        void Write(params (string Format, byte[]? Data)[] formats)
        {
            _clipboard.Clear();
            foreach (var (format, data) in formats)
                if (!string.IsNullOrEmpty(format) && data is { Length: > 0 }) _clipboard[format] = data;
        }
        void WriteAll(string text, string html, string customFormat, string base64) =>
            Write(("text/plain", Encoding.UTF8.GetBytes(text)), ("text/html", Encoding.UTF8.GetBytes(html)), (customFormat, Convert.FromBase64String(base64)));

        switch (action)
        {
            case "readText":
                return new { Success = true, Text = _clipboard.TryGetValue("text/plain", out var text) ? Encoding.UTF8.GetString(text) : string.Empty };
            case "readBuffer":
                return new { Success = true, Base64 = _clipboard.TryGetValue(Arg(0), out var data) ? Convert.ToBase64String(data) : string.Empty };
            case "readImage":
                if (!_clipboard.TryGetValue("image/png", out var image)) return new { Success = false, Error = "The clipboard holds no image" };
                var imagePath = Path.Combine(Path.GetTempPath(), $"electron-clipboard-{Guid.NewGuid():N}.png");
                File.WriteAllBytes(imagePath, image);
                return new { Success = true, ImageFilePath = imagePath };
            case "availableFormats":
                return new { Success = true, Formats = _clipboard.Keys.ToArray() };
            case "writeText": Write(("text/plain", Encoding.UTF8.GetBytes(Arg(0)))); break;
            case "writeBuffer": Write((Arg(0), Convert.FromBase64String(Arg(1)))); break;
            case "writeBufferFromFile": Write((Arg(0), ReadFile(Arg(1), Arg(2) == "true"))); break;
            case "writeImage": Write(("image/png", ReadFile(Arg(0), Arg(1) == "true"))); break;
            case "writeAllFormats": WriteAll(Arg(0), Arg(1), Arg(2), Arg(3)); break;
            case "writeAllFormatsFromFile":
                var payload = JsonNode.Parse(ReadFile(Arg(0), Arg(1) == "true"))!;
                WriteAll(Str(payload, "Text"), Str(payload, "Html"), Str(payload, "CustomFormat"), Str(payload, "CustomDataBase64"));
                break;
            case "clear": _clipboard.Clear(); break;
        }
        return new { Success = true };
    }

    private static object? WindowHook(string channel, JsonNode?[] args)
    {
        var first = args.ElementAtOrDefault(0);
        var windowId = first is JsonObject obj ? (int?)obj["windowId"] : first is JsonValue v && v.TryGetValue<int>(out var id) ? id : null;
        var window = Electron.WindowManager.BrowserWindows.FirstOrDefault(w => w.Id == windowId);
        int Int(int i) => (int)(double)args[i]!;

        switch (channel)
        {
            case "window-getFocusedId":
                var focused = Electron.WindowManager.BrowserWindows.FirstOrDefault(w => w.IsFocused);
                return new { Success = focused != null, WindowId = focused?.Id ?? -1 };
            case "window-getWindowAtPoint":
                var (x, y) = ((double)args[0]!, (double)args[1]!);
                var hit = Electron.WindowManager.BrowserWindows.Where(w => w.IsVisible && !w.IsMinimized)
                    .OrderByDescending(w => w.IsFocused)
                    .FirstOrDefault(w => x >= w.Bounds.X && x < w.Bounds.X + w.Bounds.Width && y >= w.Bounds.Y && y < w.Bounds.Y + w.Bounds.Height);
                return new { Success = true, WindowId = hit?.Id, hit?.Bounds };
            case "window-holdClose" or "window-approveClose":
                return new { Success = true };
        }

        if (window == null) return new { Success = false, Error = $"No window {windowId}", WindowGone = true };

        switch (channel)
        {
            case "window-getBounds" or "window-getNormalBounds":
                return new { Success = true, window.Bounds.X, window.Bounds.Y, window.Bounds.Width, window.Bounds.Height };
            case "lightweight-getPlacement":
                var state = window.IsMaximized ? "Maximized" : "Normal";
                return new { Success = true, State = state, window.Bounds.X, window.Bounds.Y, window.Bounds.Width, window.Bounds.Height };
            case "window-restoreAndFocus": window.Restore(); window.Focus(); break;
            case "lightweight-destroyWindow": window.Destroy(); break;
            case "lightweight-setVisible":
                if ((bool)args[1]!) window.Show(); else window.Hide();
                break;
            case "lightweight-showGrowing":
                if ((bool?)args[0]!["showInactive"] == true) window.ShowInactive(); else window.Show();
                break;
            case "lightweight-shrinkInto": window.Hide(); break;
            case "lightweight-setContentSize": window.SetContentSize(Int(1), Int(2)); break;
            case "lightweight-fitContentHeight":
                var b = window.Bounds;
                var top = (bool)args[2]! ? b.Y + (b.Height - Int(1)) / 2 : b.Y;
                window.SetBounds(new Rectangle { X = b.X, Y = top, Width = b.Width, Height = Int(1) });
                break;
            case "lightweight-setDisplayState":
                var displayState = args[1]!.ToString();
                if (displayState == "Maximized") window.Maximize();
                else if (displayState == "Minimized") window.Minimize();
                else { window.Restore(); window.Unmaximize(); }
                break;
        }
        return new { Success = true };
    }

    private object? ViewHook(string channel, JsonNode?[] args)
    {
        var request = args.ElementAtOrDefault(0) as JsonObject;
        var viewId = request != null ? (request["viewId"] ?? request["id"])?.ToString() : args.ElementAtOrDefault(0)?.ToString();
        var view = viewId != null && _views.TryGetValue(viewId, out var v) ? v : null;

        switch (channel)
        {
            case "pool-createBrowserView" or "webembed-createBrowserView":
                var pooled = channel.StartsWith("pool-");
                var id = pooled ? Interlocked.Increment(ref _lastPoolViewId).ToString() : viewId!;
                var created = _views[id] = new WebView
                {
                    Id = id,
                    Pooled = pooled,
                    WindowId = (int?)request!["windowId"] ?? 0,
                    ParentTabId = request["parentTabId"]?.ToString(),
                };
                created.Navigate(Str(request, "url"));
                return pooled ? new { Success = true, ViewId = int.Parse(id) } : new { Success = true, ViewId = id };
            case "pool-destroyAllViewsForWindow" or "webembed-destroyAllForParentTab":
                var gone = _views.Values.Where(w => channel.StartsWith("pool-")
                    ? w.WindowId == (int?)request!["windowId"]
                    : w.ParentTabId != null && w.ParentTabId == request!["parentTabId"]?.ToString()).ToList();
                gone.ForEach(w => _views.TryRemove(w.Id, out _));
                return new { Success = true, DestroyedCount = gone.Count, DestroyedPooledCount = gone.Count(w => w.Pooled), DestroyedWebembedCount = gone.Count(w => !w.Pooled) };
            case "webembed-pollNavigationEvents":
                var events = new List<object>();
                while (_navigationEvents.TryDequeue(out var e)) events.Add(e);
                return new { Success = true, Events = events };
            case "pool-setToolbarHeight":
                return new { Success = true };
        }

        if (view == null) return new { Success = false, Error = $"No view {viewId}" };

        switch (channel)
        {
            case "pool-navigateBrowserView" or "webembed-navigate":
                view.Navigate(Str(request!, "url"));
                Navigated(view);
                break;
            case "pool-showBrowserView": view.Visible = true; break;
            case "pool-hideBrowserView": view.Visible = false; break;
            case "pool-transferBrowserView": view.WindowId = (int)request!["targetWindowId"]!; break;
            case "pool-destroyBrowserView" or "webembed-destroyBrowserView": _views.TryRemove(view.Id, out _); break;
            case "webembed-setBounds":
                view.Bounds = new Rectangle { X = (int)request!["x"]!, Y = (int)request["y"]!, Width = (int)request["width"]!, Height = (int)request["height"]! };
                view.Visible = true;
                break;
            case "webembed-reload": Console.WriteLine($"view {view.Id} reloads {view.Url}"); break;
            case "browserView-getUrl": return new { Success = true, view.Url };
            case "browserView-getNavigationState": return new { Success = true, view.CanGoBack, view.CanGoForward };
            case "browserView-goBack" or "browserView-goForward":
                if (!(channel.EndsWith("Back") ? view.CanGoBack : view.CanGoForward)) return new { Success = false, Error = "No page to go to" };
                view.Go(channel.EndsWith("Back") ? -1 : 1);
                Navigated(view);
                break;
        }
        return new { Success = true };
    }

    private void Navigated(WebView view)
    {
        if (!view.Pooled) _navigationEvents.Enqueue(new { viewId = view.Id, url = view.Url });
    }

    private static JsonNode? ToJson(object? arg) => arg is string s && s.TrimStart().StartsWith('{')
        ? JsonNode.Parse(s)
        : JsonSerializer.SerializeToNode(arg);

    private static string Str(JsonNode node, string name) => node[name]?.ToString() ?? string.Empty;
}

/// <summary>A web view (BrowserView) that the host shows in a window: its page, place and history.</summary>
public class WebView
{
    private readonly List<string> _history = [];
    private int _index = -1;

    public required string Id { get; init; }
    public bool Pooled { get; init; }
    public int WindowId { get; set; }
    public string? ParentTabId { get; init; }
    public bool Visible { get; set; }
    public Rectangle? Bounds { get; set; }
    public string? Url => _index >= 0 ? _history[_index] : null;
    public bool CanGoBack => _index > 0;
    public bool CanGoForward => _index < _history.Count - 1;

    internal void Navigate(string url)
    {
        if (string.IsNullOrEmpty(url)) return;
        _history.RemoveRange(_index + 1, _history.Count - _index - 1);
        _history.Add(url);
        _index++;
        Console.WriteLine($"view {Id} loads {url}");
    }

    internal void Go(int step)
    {
        _index += step;
        Console.WriteLine($"view {Id} loads {Url}");
    }
}
