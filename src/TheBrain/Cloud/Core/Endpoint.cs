namespace TheBrain.Cloud.Core;

/// <summary>
/// The cloud endpoints a brain can sync with.
/// </summary>
public static class Endpoint
{
    /// <summary>
    /// The id of the product's default cloud endpoint.
    /// </summary>
    public static Guid ENDPOINT_DEAULT_CLOUD { get; } = new("5a3c8f7e-0d1b-4c2a-9e6f-7b4d2c1a0e91");
}
