using Venus;

namespace VulcanShared;

/// <summary>MenusAndIconsConfig.json: the icon assigned to each command.</summary>
public class MenusAndIconsInfo
{
    public List<IconDefinition> Icons { get; set; } = new();
}
