using TheBrain.Cloud.Core;

namespace TheBrain.Client.Model;

/// <summary>An account with its licence details, as the server sends it.</summary>
public class FullAccountInfo
{
    public CommonUser? User { get; set; }
}
