namespace Deku.Services.Deployment;

/// <summary>Where a downloaded update is kept and how it is applied on this platform.</summary>
public interface IPlatformUpdateLogic
{
    string GetLocalUpdateFilePath(Version version);
    Task<bool> ApplyUpdateAsync(Version version, bool installSilently = false);
}
