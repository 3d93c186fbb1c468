// Stand-in for ElectronNET.API.BrowserWindow: an Electron window kept in memory; it keeps what it is told and raises its events.
using ElectronNET.API.Entities;

namespace ElectronNET.API;

public class BrowserWindow
{
    internal BrowserWindow(int id, BrowserWindowOptions options)
    {
        Id = id;
        Options = options;
        WebContents = new WebContents(this);
        Title = options.Title;
        IsVisible = options.Show;
        IsAlwaysOnTop = options.AlwaysOnTop;
        Resizable = options.Resizable;
        Minimizable = options.Minimizable;
        Maximizable = options.Maximizable;
        FullScreenable = options.Fullscreenable;
        Closable = options.Closable;
        SkipTaskbar = options.SkipTaskbar;
        Bounds = new Rectangle { X = options.X ?? 0, Y = options.Y ?? 0, Width = options.Width, Height = options.Height };
        if (options.Center || options.X == null) CenterBounds();
    }

    public event Action? OnMoved;
    public event Action? OnResize;
    public event Action? OnClosed;
    public event Action? OnClose;
    public event Action? OnHide;
    public event Action? OnFocus;
    public event Action? OnBlur;
    public event Action? OnMaximize;
    public event Action? OnUnmaximize;
    public event Action? OnMinimize;
    public event Action? OnRestore;
    public event Action? OnEnterFullScreen;
    public event Action? OnLeaveFullScreen;

    public int Id { get; }
    public WebContents WebContents { get; }
    public BrowserWindowOptions Options { get; }
    public string? Url => WebContents.Url;
    public string? Title { get; private set; }
    public Rectangle Bounds { get; private set; }
    public bool IsVisible { get; private set; }
    public bool IsFocused { get; private set; }
    public bool IsMinimized { get; private set; }
    public bool IsMaximized { get; private set; }
    public bool IsFullScreen { get; private set; }
    public bool IsAlwaysOnTop { get; private set; }
    public bool IsClosed { get; private set; }
    public bool Resizable { get; private set; }
    public bool Minimizable { get; private set; }
    public bool Maximizable { get; private set; }
    public bool FullScreenable { get; private set; }
    public bool Closable { get; private set; }
    public bool SkipTaskbar { get; private set; }
    public bool VisibleOnAllWorkspaces { get; private set; }

    public Task<bool> IsFocusedAsync() => Task.FromResult(IsFocused);
    public Task<bool> IsVisibleAsync() => Task.FromResult(IsVisible);
    public Task<bool> IsMinimizedAsync() => Task.FromResult(IsMinimized);
    public Task<bool> IsMaximizedAsync() => Task.FromResult(IsMaximized);
    public Task<bool> IsAlwaysOnTopAsync() => Task.FromResult(IsAlwaysOnTop);

    public void Show() { IsVisible = true; IsMinimized = false; Focus(); }
    public void ShowInactive() { IsVisible = true; IsMinimized = false; }

    public void Hide()
    {
        if (!IsVisible) return;
        IsVisible = false;
        Blur();
        OnHide?.Invoke();
    }

    public void Close()
    {
        if (IsClosed) return;
        OnClose?.Invoke();
        Destroy();
    }

    public void Destroy()
    {
        if (IsClosed) return;
        IsClosed = true;
        IsVisible = false;
        Blur();
        OnClosed?.Invoke();
        Electron.WindowManager.Remove(this);
    }

    public void Focus()
    {
        if (IsClosed || IsFocused) return;
        foreach (var other in Electron.WindowManager.BrowserWindows) if (other != this) other.Blur();
        IsFocused = true;
        OnFocus?.Invoke();
    }

    public void Restore()
    {
        var wasMinimized = IsMinimized;
        IsMinimized = false;
        IsVisible = true;
        if (wasMinimized) OnRestore?.Invoke();
    }

    public void Maximize()
    {
        if (IsMaximized) return;
        (IsMaximized, IsMinimized, IsVisible) = (true, false, true);
        OnMaximize?.Invoke();
        OnResize?.Invoke();
    }

    public void Unmaximize()
    {
        if (!IsMaximized) return;
        IsMaximized = false;
        OnUnmaximize?.Invoke();
        OnResize?.Invoke();
    }

    public void Minimize()
    {
        if (IsMinimized) return;
        IsMinimized = true;
        Blur();
        OnMinimize?.Invoke();
    }

    public void Center()
    {
        CenterBounds();
        OnMoved?.Invoke();
    }

    public void SetBounds(Rectangle bounds)
    {
        var resized = bounds.Width != Bounds.Width || bounds.Height != Bounds.Height;
        Bounds = new Rectangle { X = bounds.X, Y = bounds.Y, Width = bounds.Width, Height = bounds.Height };
        OnMoved?.Invoke();
        if (resized) OnResize?.Invoke();
    }

    public void SetPosition(int x, int y) => SetBounds(new Rectangle { X = x, Y = y, Width = Bounds.Width, Height = Bounds.Height });
    public void SetSize(int width, int height) => SetBounds(new Rectangle { X = Bounds.X, Y = Bounds.Y, Width = width, Height = height });
    public void SetContentSize(int width, int height) => SetSize(width, height);
    public void SetAlwaysOnTop(bool flag) => IsAlwaysOnTop = flag;
    public void SetFullScreen(bool flag)
    {
        if (IsFullScreen == flag) return;
        IsFullScreen = flag;
        (flag ? OnEnterFullScreen : OnLeaveFullScreen)?.Invoke();
        OnResize?.Invoke();
    }
    public void SetResizable(bool resizable) => Resizable = resizable;
    public void SetMinimizable(bool minimizable) => Minimizable = minimizable;
    public void SetMaximizable(bool maximizable) => Maximizable = maximizable;
    public void SetFullScreenable(bool fullscreenable) => FullScreenable = fullscreenable;
    public void SetClosable(bool closable) => Closable = closable;
    public void SetSkipTaskbar(bool skip) => SkipTaskbar = skip;
    public void SetVisibleOnAllWorkspaces(bool visible) => VisibleOnAllWorkspaces = visible;
    public void SetTitle(string title) => Console.WriteLine($"window {Id} is titled {Title = title}");

    private void Blur()
    {
        if (!IsFocused) return;
        IsFocused = false;
        OnBlur?.Invoke();
    }

    private void CenterBounds()
    {
        var area = Screen.PrimaryDisplay.WorkArea;
        Bounds = new Rectangle
        {
            X = area.X + (area.Width - Bounds.Width) / 2,
            Y = area.Y + (area.Height - Bounds.Height) / 2,
            Width = Bounds.Width,
            Height = Bounds.Height,
        };
    }
}
