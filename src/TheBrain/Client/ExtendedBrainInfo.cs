using TheBrain.Core;

namespace TheBrain.Client;

/// <summary>A brain as the client lists it: id, name, status and the access it is opened with.</summary>
public class ExtendedBrainInfo
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public VulcanShared.Controls.BrainStatus BrainStatus { get; set; }
    public AccessContext AccessContext { get; set; } = new();
}
