using Microsoft.Extensions.Configuration;

namespace Orion.Shared.Model;

/// <summary>The API's settings, from the "Orion" configuration section.</summary>
public class OrionConfiguration
{
    /// <summary>
    /// A missing "Orion" section gives a default configuration, never null.
    /// </summary>
    public static OrionConfiguration GetConfiguration(IConfiguration configuration)
        => configuration.GetSection("Orion").Get<OrionConfiguration>() ?? new OrionConfiguration();
}
