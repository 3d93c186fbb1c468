// Stand-in for ElectronNET.API.Entities.BrowserWindowOptions and its parts: what a new Electron window is asked to be.
namespace ElectronNET.API.Entities;

public class BrowserWindowOptions
{
    public int? X { get; set; }
    public int? Y { get; set; }
    public int Width { get; set; } = 800;
    public int Height { get; set; } = 600;
    public int MinWidth { get; set; }
    public int MinHeight { get; set; }
    public string? Title { get; set; }
    public bool Show { get; set; } = true;
    public bool IsRunningBlazor { get; set; }
    public WebPreferences? WebPreferences { get; set; }
    public TitleBarStyle TitleBarStyle { get; set; }
    public TitleBarOverlay? TitleBarOverlay { get; set; }
    public Point? TrafficLightPosition { get; set; }
    public bool HasShadow { get; set; } = true;
    public string? Icon { get; set; }
    public bool UseContentSize { get; set; }
    public bool Frame { get; set; } = true;
    public bool Transparent { get; set; }
    public bool AlwaysOnTop { get; set; }
    public bool Resizable { get; set; } = true;
    public bool Movable { get; set; } = true;
    public bool Minimizable { get; set; } = true;
    public bool Maximizable { get; set; } = true;
    public bool Fullscreenable { get; set; } = true;
    public bool Closable { get; set; } = true;
    public bool SkipTaskbar { get; set; }
    public bool Focusable { get; set; } = true;
    public bool Center { get; set; }
    public string? Type { get; set; }
}

public class WebPreferences
{
    public bool NodeIntegration { get; set; }
    public bool ContextIsolation { get; set; } = true;
    public bool BackgroundThrottling { get; set; } = true;
}

public class TitleBarOverlay
{
    public string? Color { get; set; }
    public string? SymbolColor { get; set; }
    public int Height { get; set; }
}

public enum TitleBarStyle
{
    Default,
    Hidden,
    HiddenInset,
}
