namespace VulcanShared.Commands;

/// <summary>The app's command manager; its assembly carries the MenusAndIconsConfig.json resource.</summary>
public class VulcanCommandManager
{
}
