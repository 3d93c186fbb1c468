namespace Deku.Services;

/// <summary>How a lightweight (one-component) window is made.</summary>
public class LightweightWindowOptions
{
    public int Width { get; set; } = 480;
    public int Height { get; set; } = 360;
    public int? X { get; set; }
    public int? Y { get; set; }
    public bool ShowOnLoad { get; set; } = true;
    public bool Focusable { get; set; } = true;
    public bool HideTitleBar { get; set; }
    public bool AlwaysOnTop { get; set; }
    public bool Closable { get; set; } = true;
    public bool Frameless { get; set; }
    public bool Transparent { get; set; }
    public bool Resizable { get; set; } = true;
    public bool Movable { get; set; } = true;
    public bool Minimizable { get; set; } = true;
    public bool Maximizable { get; set; } = true;
    public bool Fullscreenable { get; set; }
    public bool SkipTaskbar { get; set; }
}
