using VulcanShared;

namespace Venus;

/// <summary>Reads MenusAndIconsConfig.json.</summary>
public static class MenuAndIconInfoSerializer
{
    public static MenusAndIconsInfo ReadMenusAndIconsConfigFile(Stream stream)
        => System.Text.Json.JsonSerializer.Deserialize<MenusAndIconsInfo>(stream, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new();
}
