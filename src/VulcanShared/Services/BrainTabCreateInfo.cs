using KezaCore;

namespace VulcanShared.Services;

/// <summary>What a new tab is made from.</summary>
public class BrainTabCreateInfo
{
    public Guid TabId { get; init; } = Guid.NewGuid();
    public Guid UserId { get; init; }
    public Guid BrainId { get; set; }
    public string BrainName { get; init; } = "";
    public string BrainIconSrc { get; init; } = "";
    public bool IsRemoteBrain { get; init; }
    public Guid ActiveThoughtId { get; init; }
    public string? ThoughtName { get; init; }
    public string? CustomRoute { get; init; }
    public bool SkipAutoIndexOnLoad { get; init; }
    public List<BrainSetting>? TabBrainSettingsOverrides { get; init; }
}
