namespace VulcanShared.Pages.ContentWindow;

/// <summary>A window of the saved layout: its normal bounds, state and tabs.</summary>
public class PersistentWindowState
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public bool IsMaximized { get; set; }
    public bool IsAlwaysOnTop { get; set; }
    public bool IsActive { get; set; }
    public int SelectedTabIndex { get; set; }
    public List<PersistentTabState> TabStates { get; set; } = new();
}
