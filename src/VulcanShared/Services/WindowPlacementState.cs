using TheBrain.Client;

namespace VulcanShared.Services;

public enum WindowDisplayState
{
    Normal,
    Maximized,
    Minimized,
    FullScreen
}

/// <summary>A window's rectangle on the screen.</summary>
public record WindowScreenBounds(int X, int Y, int Width, int Height);

/// <summary>Where a window is and how it is shown.</summary>
public record WindowPlacementState(WindowDisplayState DisplayState, WindowScreenBounds Bounds);

/// <summary>How a lightweight (dialog) window is placed when it is shown.</summary>
public class LightweightWindowPlacement(int contentWidth, int contentHeight)
{
    public int ContentWidth { get; } = contentWidth;
    public int ContentHeight { get; } = contentHeight;
    public int? OwnerWindowId { get; set; }
    public WindowOwnerRelation OwnerRelation { get; set; }
    public WindowDisplayState DisplayState { get; set; }
    public bool ShowInactive { get; set; }
    public bool StartHidden { get; set; }
    public bool KeepsPlace { get; set; }
    public bool NeverPalette { get; set; }
    public bool WidthIsFixed { get; set; }
    public int? TitleBarHeight { get; set; }
    public int? MinContentHeight { get; set; }
    public int? MinContentWidth { get; set; }
    public WindowPageAnchor? Anchor { get; set; }
    public WindowPageAnchor? GrowsFrom { get; set; }
    public WindowScreenBounds? Bounds { get; set; }
}
