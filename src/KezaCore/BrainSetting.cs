namespace KezaCore;

/// <summary>One brain setting overridden for a single tab.</summary>
public class BrainSetting
{
    public string Name { get; set; } = "";
    public string? Value { get; set; }
}
