namespace TheBrain.Client;

/// <summary>
/// The core settings of the client: the network proxy.
/// </summary>
public class CoreSettings
{
    public bool UseProxy { get; set; }

    public string? ProxyAddress { get; set; }

    public string? ProxyPort { get; set; }

    public bool ProxyAuthenticationRequired { get; set; }

    public string? ProxyUsername { get; set; }

    public string? ProxyPassword { get; set; }
}
