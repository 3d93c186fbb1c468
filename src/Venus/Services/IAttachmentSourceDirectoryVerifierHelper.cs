using Microsoft.Extensions.Hosting;

namespace Venus.Services;

/// <summary>Starts the background host that watches the folders that attachments link to.</summary>
public interface IAttachmentSourceDirectoryVerifierHelper
{
    Task<IHost> StartAsync();
}
