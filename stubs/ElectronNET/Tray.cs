// Stand-in for ElectronNET.API.Tray and its balloon options: the tray icon, kept in memory.
using ElectronNET.API.Entities;

namespace ElectronNET.API;

public class Tray
{
    private readonly List<DisplayBalloonOptions> _balloons = new();

    public event Action<TrayClickEventArgs, Rectangle>? OnClick;
    public event Action? OnBalloonClick;

    public bool IsShown { get; private set; }
    public string? Image { get; private set; }
    public string? ToolTip { get; private set; }
    public IReadOnlyList<MenuItem> MenuItems { get; private set; } = Array.Empty<MenuItem>();
    public IReadOnlyList<DisplayBalloonOptions> Balloons => _balloons;

    public Task Show(string image, MenuItem[] menuItems)
    {
        (IsShown, Image, MenuItems) = (true, image, menuItems);
        return Task.CompletedTask;
    }

    public Task SetToolTip(string toolTip)
    {
        ToolTip = toolTip;
        return Task.CompletedTask;
    }

    public Task SetImage(string image)
    {
        Image = image;
        return Task.CompletedTask;
    }

    public Task Destroy()
    {
        (IsShown, Image, ToolTip, MenuItems) = (false, null, null, Array.Empty<MenuItem>());
        return Task.CompletedTask;
    }

    public Task DisplayBalloon(DisplayBalloonOptions options)
    {
        lock (_balloons) _balloons.Add(options);
        return Task.CompletedTask;
    }

    /// <summary>Acts as a person clicking the tray icon.</summary>
    public void Click() => OnClick?.Invoke(new TrayClickEventArgs(), new Rectangle());

    /// <summary>Acts as a person clicking the last balloon.</summary>
    public void ClickBalloon() => OnBalloonClick?.Invoke();
}

public class TrayClickEventArgs
{
}

public class DisplayBalloonOptions
{
    public string? Title { get; set; }
    public string? Content { get; set; }
    public DisplayBalloonIconType IconType { get; set; }
}

public enum DisplayBalloonIconType
{
    none,
    info,
    warning,
    error,
}
