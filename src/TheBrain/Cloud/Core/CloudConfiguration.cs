namespace TheBrain.Cloud.Core;

/// <summary>Where the product's cloud service is reached.</summary>
public class CloudConfiguration
{
    public string ServerUrl { get; set; } = "https://api.thebrain.com";
}
