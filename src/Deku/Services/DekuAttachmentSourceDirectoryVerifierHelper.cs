using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Venus.Services;
using VulcanShared;
using VulcanShared.Pages.BrainView;

namespace Deku.Services;

/// <summary>Feeds the brain pages to the verifier and runs it every minute on a background host, started once.</summary>
public class DekuAttachmentSourceDirectoryVerifierHelper : IAttachmentSourceDirectoryVerifierHelper
{
    private readonly DekuAttachmentSourceDirectoryVerifier _verifier;
    private Task<IHost>? _host;

    public DekuAttachmentSourceDirectoryVerifierHelper(DekuAttachmentSourceDirectoryVerifier verifier) => _verifier = verifier;

    public Task<IHost> StartAsync()
    {
        lock (_verifier)
            return _host ??= Start();
    }

    private async Task<IHost> Start()
    {
        var host = new HostBuilder().ConfigureServices(services => services.AddHostedService(_ => new Poll(_verifier))).Build();
        await host.StartAsync();
        return host;
    }

    public Task BeginMonitoringBrainPageAsync(IInteractionContext page)
    {
        if (page is IBrainTabContext { Brain: { } brain })
            _verifier.Monitor(brain.AccessContext.UserId, brain.Id);
        return Task.CompletedTask;
    }

    public Task HandleBrainPageUpdatedAsync(IInteractionContext page) => BeginMonitoringBrainPageAsync(page);

    public Task HandlePlexRenderCompleteAsync(IInteractionContext page) => Task.Run(_verifier.Verify);

    public void StopMonitoringBrainPage(IInteractionContext page)
    {
        if (page is IBrainTabContext { Brain: { } brain })
            _verifier.Stop(brain.Id);
    }

    private sealed class Poll(DekuAttachmentSourceDirectoryVerifier verifier) : BackgroundService
    {
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
            while (await timer.WaitForNextTickAsync(stoppingToken))
                verifier.Verify();
        }
    }
}
