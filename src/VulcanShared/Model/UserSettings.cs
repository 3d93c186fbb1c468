namespace VulcanShared.Model;

/// <summary>The user's app settings that the window and container read.</summary>
public class UserSettings
{
    public TabLabel TabLabel { get; set; } = TabLabel.BrainName;
    public bool? AutoCapitalizeThoughtNameOnCreation { get; set; }
    public bool TallTitleBar { get; set; }
    public TheBrain.Core.Model.WindowTheme DekuWindowTheme { get; set; }
}

/// <summary>What a tab shows as its label.</summary>
public enum TabLabel { BrainName, ThoughtName }
