// Stand-in for ElectronNET.API.HostHook: answers the app's Electron-side scripts (host hooks) from in-memory state.
// Window, view and placement channels read and change the in-memory windows and views; channels whose work is a
// renderer's, a printer's or the OS's are not answered (null), as from a host without that ability.
using System.Collections.Concurrent;
using System.Text.Json;

namespace ElectronNET.API;

/// <summary>A web view the host made inside a window: a tab's pooled view, or a web embed of a note (EmbedId).</summary>
public class HostView
{
    public int Id { get; init; }
    public int SlotId { get; init; }
    public int WindowId { get; set; }
    public string? Url { get; set; }
    public bool IsVisible { get; set; }
    public string? EmbedId { get; init; }
    public string? ParentTabId { get; init; }
}

public class HostHook
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
    private static readonly ConcurrentDictionary<string, Func<object[], object?>> _testHandlers = new();
    private readonly Dictionary<string, Func<JsonElement[], object?>> _handlers;

    /// <summary>Lets a test stand in for the Electron-side script of a channel (null removes it).</summary>
    public static void Handle(string channel, Func<object[], object?>? handler)
    {
        if (handler == null) _testHandlers.TryRemove(channel, out _);
        else _testHandlers[channel] = handler;
    }
    private readonly List<HostView> _views = new();
    private int _lastViewId;

    public HostHook()
    {
        _handlers = new()
        {
            ["pool-createBrowserView"] = a => CreateView(a[0]),
            ["pool-showBrowserView"] = a => WithView(a[0], v => v.IsVisible = true),
            ["pool-hideBrowserView"] = a => WithView(a[0], v => v.IsVisible = false),
            ["pool-navigateBrowserView"] = a => WithView(a[0], v => v.Url = a[0].GetProperty("url").GetString()),
            ["pool-transferBrowserView"] = a => WithView(a[0], v => v.WindowId = a[0].GetProperty("targetWindowId").GetInt32()),
            ["pool-destroyBrowserView"] = a => WithView(a[0], v => { lock (_views) _views.Remove(v); }),
            ["pool-destroyAllViewsForWindow"] = a => DestroyViewsOf(a[0].GetProperty("windowId").GetInt32()),
            ["pool-setToolbarHeight"] = a => { ToolbarHeight = a[0].GetProperty("height").GetInt32(); return Ok; },
            ["window-getBounds"] = a => BoundsOf(WindowId(a[0])),
            ["window-getNormalBounds"] = a => BoundsOf(WindowId(a[0])),
            ["window-getFocusedId"] = _ => Electron.WindowManager.BrowserWindows.FirstOrDefault(w => w.IsFocused) is { } w
                ? new { success = true, windowId = w.Id } : new { success = false, windowId = 0 },
            ["webembed-createBrowserView"] = a => CreateEmbed(a[0]),
            ["webembed-navigate"] = a => WithEmbed(a[0], v => v.Url = a[0].GetProperty("url").GetString()),
            ["webembed-setBounds"] = a => WithEmbed(a[0], _ => { }),
            ["webembed-destroyBrowserView"] = a => WithEmbed(a[0], v => { lock (_views) _views.Remove(v); }),
            ["webembed-destroyAllForParentTab"] = a => DestroyEmbedsOf(a[0].GetProperty("parentTabId").GetString()),
            ["browserView-getUrl"] = a => Embed(a[0].GetString()) is { } v ? new { success = true, url = v.Url } : null,
            ["cursor-getPosition"] = _ => Electron.Screen.GetCursorScreenPointAsync().Result is var p ? new { success = true, x = p.X, y = p.Y } : null,
            ["window-holdClose"] = _ => Ok,
            ["window-approveClose"] = _ => Ok,
            ["window-restoreAndFocus"] = a => WithWindow(a[0], w => { w.Restore(); w.Focus(); }),
            ["lightweight-destroyWindow"] = a => WithWindow(a[0], w => w.Destroy()),
            ["lightweight-setVisible"] = a => WithWindow(a[0], w => { if (a[1].GetBoolean()) w.ShowInactive(); else w.Hide(); }),
            ["lightweight-setContentSize"] = a => WithWindow(a[0], w => w.SetContentSize(a[1].GetInt32(), a[2].GetInt32())),
            ["lightweight-getPlacement"] = a => Window(a[0]) is { } w
                ? new { success = true, state = w.IsMaximized ? "Maximized" : "Normal", x = w.Bounds.X, y = w.Bounds.Y, width = w.Bounds.Width, height = w.Bounds.Height }
                : null,
        };
    }

    /// <summary>The views the host holds, in the order they were made.</summary>
    public IReadOnlyList<HostView> Views
    {
        get { lock (_views) return _views.ToList(); }
    }

    public int ToolbarHeight { get; private set; }

    /// <summary>The answer crosses as JSON, as it does from the host; a channel nobody answers gives default.</summary>
    public Task<T> CallAsync<T>(string socketEventName, params object[] arguments)
    {
        var answer = _testHandlers.TryGetValue(socketEventName, out var testHandler) ? testHandler(arguments)
            : _handlers.TryGetValue(socketEventName, out var handler) ? handler(arguments.Select(ToElement).ToArray())
            : null;
        return Task.FromResult(answer == null ? default! : JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(answer), Options)!);
    }

    private static readonly object Ok = new { success = true };

    private static JsonElement ToElement(object argument) =>
        argument is string text && text.TrimStart().StartsWith('{')
            ? JsonDocument.Parse(text).RootElement.Clone()
            : JsonSerializer.SerializeToElement(argument);

    private static int WindowId(JsonElement argument) =>
        argument.ValueKind == JsonValueKind.Object ? argument.GetProperty("windowId").GetInt32() : argument.GetInt32();

    private static BrowserWindow? Window(JsonElement argument) =>
        Electron.WindowManager.BrowserWindows.FirstOrDefault(w => w.Id == WindowId(argument));

    private static object WithWindow(JsonElement argument, Action<BrowserWindow> act)
    {
        if (Window(argument) is not { } window)
            return new { success = false, windowGone = true, error = "no such window" };
        act(window);
        return Ok;
    }

    private static object BoundsOf(int windowId) =>
        Electron.WindowManager.BrowserWindows.FirstOrDefault(w => w.Id == windowId) is { } w
            ? new { success = true, x = w.Bounds.X, y = w.Bounds.Y, width = w.Bounds.Width, height = w.Bounds.Height }
            : new { success = false, x = 0, y = 0, width = 0, height = 0, error = "no such window" };

    private object CreateView(JsonElement request)
    {
        var view = new HostView
        {
            Id = Interlocked.Increment(ref _lastViewId),
            SlotId = request.GetProperty("slotId").GetInt32(),
            WindowId = request.GetProperty("windowId").GetInt32(),
            Url = request.GetProperty("url").GetString(),
        };
        lock (_views) _views.Add(view);
        return new { success = true, viewId = view.Id };
    }

    private object WithView(JsonElement request, Action<HostView> act)
    {
        var id = request.GetProperty("viewId").GetInt32();
        HostView? view;
        lock (_views) view = _views.FirstOrDefault(v => v.Id == id);
        if (view == null)
            return new { success = false, error = $"no view {id}" };
        act(view);
        return Ok;
    }

    private object CreateEmbed(JsonElement request)
    {
        var parent = request.GetProperty("parentTabId");
        var view = new HostView
        {
            Id = Interlocked.Increment(ref _lastViewId),
            SlotId = -1,
            EmbedId = request.GetProperty("id").GetString(),
            ParentTabId = parent.ValueKind == JsonValueKind.String ? parent.GetString() : null,
            WindowId = request.GetProperty("windowId").GetInt32(),
            Url = request.GetProperty("url").GetString(),
            IsVisible = true,
        };
        lock (_views) _views.Add(view);
        return Ok;
    }

    private HostView? Embed(string? id)
    {
        lock (_views) return _views.FirstOrDefault(v => v.EmbedId == id);
    }

    private object WithEmbed(JsonElement request, Action<HostView> act)
    {
        var id = request.GetProperty("id").GetString();
        var view = Embed(id);
        if (view == null)
            return new { success = false, error = $"no web embed {id}" };
        act(view);
        return Ok;
    }

    private object DestroyEmbedsOf(string? parentTabId)
    {
        int count;
        lock (_views) count = _views.RemoveAll(v => v.EmbedId != null && v.ParentTabId == parentTabId);
        return new { success = true, destroyedCount = count };
    }

    private object DestroyViewsOf(int windowId)
    {
        int count;
        int embeds;
        lock (_views)
        {
            embeds = _views.RemoveAll(v => v.WindowId == windowId && v.EmbedId != null);
            count = _views.RemoveAll(v => v.WindowId == windowId);
        }
        return new { success = true, destroyedPooledCount = count, destroyedWebembedCount = embeds };
    }
}
