namespace TheBrain.Core.FileSystem;

public interface IBrainFilePathResolverFactory
{
    BrainFilePathResolver CreateWithAccessContext(AccessContext accessContext);
}

/// <summary>Resolves the brain folders of the brain data directory ({user}/{brain}).</summary>
public class BrainFilePathResolverFactory : IBrainFilePathResolverFactory
{
    private readonly CoreConfiguration _configuration;

    public BrainFilePathResolverFactory(CoreConfiguration configuration)
    {
        _configuration = configuration;
    }

    public BrainFilePathResolver CreateWithAccessContext(AccessContext accessContext)
        => new(Path.Combine(_configuration.BrainDataDirectory, accessContext.UserId.ToString(), accessContext.BrainId.ToString()));
}
