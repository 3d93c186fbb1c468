namespace VulcanShared;

/// <summary>A request to open a brain route, raised by brain lists and sign-in pages.</summary>
public class NavigateToBrainEventArgs : EventArgs
{
    /// <summary>
    /// Defaults to the empty string, not null.
    /// </summary>
    public string Route { get; set; } = "";
    public bool ForceUseCurrentTab { get; set; }
    public bool SkipAutoIndexOnLoad { get; set; }
    public bool ForceLoad { get; set; }
}
