// Stand-in for ElectronNET.API's AddElectron/UseElectron: the in-process Electron host starts with the web host.
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace ElectronNET.API;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers nothing in this stub, unlike ElectronNET, which adds its API services here.
    /// </summary>
    public static IServiceCollection AddElectron(this IServiceCollection services) => services;
}

public static class WebApplicationBuilderExtensions
{
    /// <summary>Listens on 127.0.0.1:AspNetWebPort (when set) and runs <paramref name="onAppReadyCallback"/> once the web host has started.</summary>
    public static WebApplicationBuilder UseElectron(this WebApplicationBuilder builder, string[] args, Func<Task> onAppReadyCallback)
    {
        builder.WebHost.ConfigureKestrel(options =>
        {
            if (ElectronNetRuntime.AspNetWebPort is int port)
                options.Listen(IPAddress.Loopback, port);
        });
        Electron.HostHook.HoldLaunchFiles(args);
        builder.Services.AddHostedService(sp => new ElectronReadyService(sp.GetRequiredService<IHostApplicationLifetime>(), onAppReadyCallback));
        return builder;
    }

    private sealed class ElectronReadyService(IHostApplicationLifetime lifetime, Func<Task> ready) : IHostedService
    {
        public Task StartAsync(CancellationToken cancellationToken)
        {
            Electron.App.Lifetime = lifetime;
            lifetime.ApplicationStarted.Register(() => _ = RunReadyAsync());
            lifetime.ApplicationStopped.Register(Electron.App.RelaunchIfRequested);
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        private async Task RunReadyAsync()
        {
            try { await ready(); }
            catch (Exception ex) { Console.Error.WriteLine($"Electron ready callback failed: {ex}"); }
        }
    }
}
