namespace Venus.Controls.AdvancedTabs;

/// <summary>A tab in the tab strip, as a drag carries it.</summary>
public class TabInfo
{
    public string? IconSource { get; set; }
}
