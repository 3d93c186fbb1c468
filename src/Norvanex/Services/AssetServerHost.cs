/*
 * Runs a second ASP.NET Core host on the loopback address that serves static web assets and one
 * download controller, reusing singletons from the main application's service provider. StartAsync
 * reads a port saved by an earlier run, builds and starts the host on it, and retries once on port
 * 0 if that start throws. It then writes the port actually bound back to the file. The host's own
 * lifetime is passive, so it stops only through the callback registered on the main application's
 * ApplicationStopping token.
 */
using System.IO;
using System.Net;
using System.Reflection;
using Norvanex.Controllers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using TheBrain.Client;
using TheBrain.Core.Data;
using TheBrain.Core.FileSystem;
using TheBrain.Sys.Logging;
using VulcanShared.Model;

namespace Norvanex.Services;

/// <summary>
/// Asset server: a separate loopback host that serves static web assets and
/// the file-download controller. Shared services are re-resolved from the
/// main application's service provider.
/// </summary>
public static class AssetServerHost
{
    /// <summary>
    /// The port file sits in this subfolder of the application data directory; SaveBoundPort
    /// creates the folder if it is missing.
    /// </summary>
    private const string SYSTEM_FOLDER_NAME = "System";
    private const string PORT_FILE_NAME = "asset-server-port";

    private static readonly TheBrain.Sys.Logging.ILogger logger =
        TheBrain.Sys.Logging.LogManager.GetLogger(
            "Norvanex.Services.AssetServerHost");

    public static string? BaseUrl { get; private set; }

    /// <summary>
    /// Builds and starts the asset server, preferring the port saved by a
    /// previous run and falling back to a fresh ephemeral port. The server is
    /// stopped when the main application stops. Returns the base URL.
    /// </summary>
    public static async Task<string?> StartAsync(
        IServiceProvider mainServices,
        IHostApplicationLifetime mainLifetime,
        string applicationDataDirectory)
    {
        var portFilePath = Path.Combine(
            applicationDataDirectory, SYSTEM_FOLDER_NAME, PORT_FILE_NAME);
        // 0 means no usable saved port; Kestrel treats port 0 as a request for an ephemeral port
        // assigned by the OS.
        var savedPort = ReadSavedPort(portFilePath);

        WebApplication app;
        try
        {
            // Any start failure on a saved port falls to the catch below; when savedPort is
            // already 0 the filter is false and the exception reaches the caller.
            app = await BuildAndStartAsync(mainServices, savedPort);
        }
        catch (Exception) when (savedPort != 0)
        {
            logger.Warn(LogMessage.Create(
                $"Saved asset server port {savedPort} was unavailable; " +
                "falling back to a fresh ephemeral port"));
            // This retry is not wrapped, so a failure on an ephemeral port propagates out of
            // StartAsync.
            app = await BuildAndStartAsync(mainServices, 0);
        }

        // Only one listener is configured, so the first URL carries the real bound port, including
        // one assigned for port 0.
        BaseUrl = app.Urls.First();
        // Saving the bound port rather than savedPort lets the next run try a port first assigned
        // as ephemeral.
        SaveBoundPort(portFilePath, new Uri(BaseUrl).Port);

        // PassiveHostLifetime ignores stop signals, so without this callback the asset server
        // would keep listening while the main application shuts down.
        mainLifetime.ApplicationStopping.Register(() =>
        {
            try
            {
                // StopAsync gets a two-second graceful window and the blocking Wait returns after
                // at most three seconds, which bounds how long this callback can hold up shutdown.
                app.StopAsync(TimeSpan.FromSeconds(2))
                    .Wait(TimeSpan.FromSeconds(3));
            }
            catch (Exception ex)
            {
                logger.Warn(LogMessage.Create(
                    "Asset server stop failed: " + ex.Message));
            }
        });

        return BaseUrl;
    }

    /// <summary>
    /// Reads a port saved by an earlier run. A file holding "8080" gives 8080, while "80", "abc",
    /// "70000" or an empty file give 0. Read errors are logged and also give 0.
    /// </summary>
    private static int ReadSavedPort(string portFilePath)
    {
        try
        {
            if (File.Exists(portFilePath))
            {
                var text = File.ReadAllText(portFilePath).Trim();
                if (int.TryParse(text, out var port) && port > 1024 && port < 65536)
                    return port;
            }
        }
        catch (Exception ex)
        {
            logger.Warn(LogMessage.Create(
                $"Failed to read saved asset server port: {ex.Message}"));
        }
        return 0;
    }

    /// <summary>
    /// Failures are only logged, so an unwritable data folder costs the next run its saved port but
    /// does not stop startup.
    /// </summary>
    private static void SaveBoundPort(string portFilePath, int port)
    {
        try
        {
            var directory = Path.GetDirectoryName(portFilePath)!;
            Directory.CreateDirectory(directory);
            File.WriteAllText(portFilePath, port.ToString());
        }
        catch (Exception ex)
        {
            logger.Warn(LogMessage.Create(
                $"Failed to save asset server port: {ex.Message}"));
        }
    }

    /// <summary>
    /// Each call builds a new WebApplication, so the retry in StartAsync starts from a fresh host
    /// rather than the one that failed.
    /// </summary>
    private static async Task<WebApplication> BuildAndStartAsync(
        IServiceProvider mainServices, int port)
    {
        var builder = WebApplication.CreateBuilder();

        // Drops the framework's default logging providers; this class logs through its own static
        // logger.
        builder.Logging.ClearProviders();
        // Replaces the default host lifetime, so starting does not wait on it and stopping comes
        // only from the callback in StartAsync.
        builder.Services.AddSingleton<IHostLifetime, PassiveHostLifetime>();

        if (builder.Environment.IsDevelopment())
            builder.WebHost.UseStaticWebAssets();

        builder.WebHost.ConfigureKestrel(options =>
        {
            // Loopback binding accepts connections only from the local machine. The port is either
            // the saved one or 0.
            options.Listen(IPAddress.Loopback, port);
        });

        // Same singletons the main application uses, resolved from its provider.
        builder.Services.AddSingleton(
            _ => mainServices.GetRequiredService<ICoreBlobStore>());
        // These factories run when the asset host first resolves each type, so a type missing from
        // the main provider throws at that point, not at Build.
        builder.Services.AddSingleton(
            _ => mainServices.GetRequiredService<FileDownloadManager>());
        builder.Services.AddSingleton(
            _ => mainServices.GetRequiredService<BrainProvider>());
        builder.Services.AddSingleton(
            _ => mainServices.GetRequiredService<Venus.VenusConfiguration>());
        builder.Services.AddSingleton(
            _ => mainServices.GetRequiredService<ImageRequestManager>());
        builder.Services.AddSingleton(
            _ => mainServices.GetRequiredService<VulcanConfiguration>());
        builder.Services.AddSingleton(
            _ => mainServices.GetRequiredService<IClientLogic>());
        builder.Services.AddSingleton(
            _ => mainServices.GetRequiredService<VulcanClientInfo>());
        builder.Services.AddSingleton(
            _ => mainServices.GetRequiredService<ApplicationFilePathResolver>());
        builder.Services.AddSingleton(
            _ => mainServices.GetRequiredService<IBrainFilePathResolverFactory>());
        builder.Services.AddSingleton(
            _ => mainServices.GetRequiredService<LightSyncedBrainAttachmentHelper.Factory>());

        builder.Services.AddControllers()
            .ConfigureApplicationPartManager(pm =>
            {
                // The default provider must be removed; otherwise it would still expose every
                // discovered controller alongside the restricted one.
                var existing = pm.FeatureProviders.OfType<ControllerFeatureProvider>().FirstOrDefault();
                if (existing != null)
                    pm.FeatureProviders.Remove(existing);
                pm.FeatureProviders.Add(new AssetControllerFeatureProvider());
            });

        var app = builder.Build();

        // Registered first, so every later response, including those served as static files,
        // allows reads from any origin.
        app.Use(async (context, next) =>
        {
            context.Response.Headers.AccessControlAllowOrigin = "*";
            await next();
        });

        // Placed before static files and controllers, so both sit behind it, and after the header
        // step, so any response it ends early still carries the header.
        app.UseMiddleware<ElectronOnlyMiddleware>();

        // no-cache lets browsers keep a copy but makes them revalidate on each use, so edited
        // assets are not served stale.
        void NoCache(StaticFileResponseContext ctx)
        {
            ctx.Context.Response.Headers.CacheControl = "no-cache";
        }

        app.UseStaticFiles(new StaticFileOptions
        {
            OnPrepareResponse = NoCache
        });

        // Venus web assets, served from the source tree when present.
        var venusWebRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
            "..", "..", "..", "..", "..", "..", "Athena", "Venus", "wwwroot"));
        // The path climbs six folders up from the build output; when that folder does not exist,
        // as in a layout without the source tree, the mapping is skipped.
        if (Directory.Exists(venusWebRoot))
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(venusWebRoot),
                RequestPath = "/_content/Venus",
                OnPrepareResponse = NoCache
            });

        // VulcanShared web assets, served from the source tree when present.
        var vulcanSharedWebRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
            "..", "..", "..", "..", "..", "..", "Vulcan", "Vulcan.Shared", "wwwroot"));
        if (Directory.Exists(vulcanSharedWebRoot))
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(vulcanSharedWebRoot),
                RequestPath = "/_content/VulcanShared",
                OnPrepareResponse = NoCache
            });

        // Only controllers accepted by AssetControllerFeatureProvider are mapped.
        app.MapControllers();

        try
        {
            await app.StartAsync();
        }
        catch
        {
            // Disposing the host that failed releases its resources before the exception reaches
            // StartAsync, which may then build a second host.
            await app.DisposeAsync();
            throw;
        }

        return app;
    }

    /// <summary>
    /// Exposes only the file-download controller on the asset server.
    /// </summary>
    private class AssetControllerFeatureProvider : ControllerFeatureProvider
    {
        protected override bool IsController(System.Reflection.TypeInfo typeInfo)
        {
            // Both tests must pass: the base keeps the usual controller rules, and the type check
            // narrows them to a single type.
            return base.IsController(typeInfo)
                && typeInfo == typeof(FileDownloadController).GetTypeInfo();
        }
    }

    /// <summary>
    /// Host lifetime that neither waits for start nor reacts to stop; the
    /// asset server is started and stopped explicitly.
    /// </summary>
    private class PassiveHostLifetime : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken cancellationToken)
        {
            // Completing at once means starting the host does not wait on any external start
            // signal.
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
