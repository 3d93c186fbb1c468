using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using System.Reflection;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Norvanex.Controllers;
using Norvanex.Services;
using Swashbuckle.AspNetCore.Filters;
using TheBrain.Client;
using TheBrain.Core;
using VulcanShared;
using VulcanShared.Model;
using VulcanShared.Services;
using Xunit;

namespace Norvanex.Tests;

/// <summary>
/// The web host with Program's API part (services, middleware and endpoints in Program's order), on a free
/// loopback port with a scratch HOME, until Program.cs is in the build.
/// </summary>
public sealed class ApiHost : IAsyncLifetime
{
    public const string E2EKey = "e2e-test-key";
    public string Home { get; } = Path.Combine(Path.GetTempPath(), "norvanex-api-" + Guid.NewGuid());
    public WebApplication App { get; private set; } = null!;
    public HttpClient Http { get; private set; } = null!;
    public WindowsStandIn Windows { get; private set; } = null!;
    public LocalOrionClientSettings Keys => (LocalOrionClientSettings)App.Services.GetRequiredService<Orion.Shared.Middleware.IOrionClientSettings>();
    public string LocalUserKey => Keys.GetApiKey(TheBrain.Client.Model.Account.LOCAL_USER_ID);

    public async Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("HOME", Home);
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Configuration["E2EApiKey"] = E2EKey;
        var services = builder.Services;
        services.AddRazorPages();
        services.AddControllers();
        services.AddHttpContextAccessor();
        services.AddSingleton(new CoreConfiguration
        {
            ApplicationDataDirectory = Path.Combine(Home, ".local/share/TheBrain"),
            BrainDataDirectory = Path.Combine(Home, "Brains")
        });
        // What DekuServiceRegistration.RegisterAllServices registers for these jobs.
        services.AddSingleton<VulcanClientInfo>();
        services.AddSingleton<CircuitMessageBus>();
        services.AddSingleton<ICircuitMessageBus>(sp => sp.GetRequiredService<CircuitMessageBus>());
        services.AddSingleton<BrainStore>();
        services.AddSingleton<ShortUseBrainContextCache>();
        services.AddSingleton<TheBrain.Core.FileSystem.IBrainFilePathResolverFactory, TheBrain.Core.FileSystem.BrainFilePathResolverFactory>();
        services.AddSingleton<TheBrain.Core.Data.ICoreBlobStore, TheBrain.Core.Data.CoreBlobStore>();
        services.AddSingleton<TheBrain.Core.FileSystem.FileDownloadManager>();
        services.AddSingleton<BrainProvider>();
        services.AddSingleton(new Venus.VenusConfiguration { FaviconCachePath = Path.Combine(Home, "Favicons") });
        services.AddSingleton<ImageRequestManager>();
        services.AddSingleton(new VulcanConfiguration());
        services.AddSingleton<IClientLogic, ClientLogic>();
        services.AddSingleton<ApplicationFilePathResolver>();
        services.AddSingleton<LightSyncedBrainAttachmentHelper.Factory>();
        services.AddSingleton<VulcanShared.QuickThoughts.QuickThoughtUploadsHost>();
        services.AddSingleton<VulcanShared.QuickThoughts.IQuickThoughtsDataSource, VulcanShared.QuickThoughts.QuickThoughtsInbox>();
        // As Program.cs on Linux.
        services.AddSingleton<IUrlOpener, ElectronUrlOpener>();
        services.AddSingleton<INativeClipboard, ElectronNativeClipboard>();
        services.AddScoped<IFileOpener, LinuxFileOpener>();
        // The windows' tabs: ElectronAppStateManager and the containers are not in the build yet.
        services.AddSingleton<WindowsStandIn>();
        services.AddSingleton<IAppStateManager>(sp => sp.GetRequiredService<WindowsStandIn>());

        // From here on as Program.cs.
        services.AddSingleton(Orion.Shared.Model.OrionConfiguration.GetConfiguration(builder.Configuration));
        services.AddSingleton<Orion.Shared.Middleware.IOrionClientSettings, LocalOrionClientSettings>();
        services.AddAuthentication()
            .AddScheme<Microsoft.AspNetCore.Authentication.AuthenticationSchemeOptions, LocalOrionApiKeyAuthenticationHandler>("OrionApiKey", null);
        services.AddAuthorization(options =>
        {
            options.DefaultPolicy = new Microsoft.AspNetCore.Authorization.AuthorizationPolicyBuilder("OrionApiKey").RequireAuthenticatedUser().Build();
            options.FallbackPolicy = null;
        });
        services.AddControllers(options =>
        {
            options.Conventions.Add(new OrionApiRoutePrefixConvention());
            options.Conventions.Add(new Orion.Shared.OrionApiVersionConvention(
                controller => controller.ControllerType.Assembly == typeof(Orion.Shared.Controllers.OrionControllerBase).Assembly
                    || controller.ControllerType == typeof(AppController)));
            options.InputFormatters.Insert(0, Orion.Shared.JsonPatchInputFormatterHelper.Get());
        }).AddApplicationPart(typeof(Orion.Shared.Controllers.OrionControllerBase).Assembly)
          .AddApplicationPart(typeof(AppController).Assembly);
        services.AddSwaggerGen(c =>
        {
            Orion.Shared.OrionSwaggerConfiguration.AddVersionedDocuments(c, "TheBrain Local API", "1.1", "2.0", "port {port}");
            Orion.Shared.OrionSwaggerConfiguration.AddOrionSecurity(c);
            Orion.Shared.OrionSwaggerConfiguration.AddOrionXmlComments(c);
        });
        services.AddSwaggerExamplesFromAssemblyOf<Orion.Shared.Controllers.OrionControllerBase>();
        services.AddLocalMcpServer(new Version(1, 0, 0));
        services.AddScoped<IE2ETestService, E2ETestService>();

        App = builder.Build();
        App.UseSwagger(options =>
        {
            options.RouteTemplate = "api/{documentName}/docs.json";
            options.PreSerializeFilters.Add((swagger, httpReq) =>
                swagger.Info.Description = swagger.Info.Description?.Replace("{port}", httpReq.Host.Port?.ToString() ?? ""));
        });
        App.UseSwaggerUI(c =>
        {
            c.SwaggerEndpoint("/api/v2/docs.json", "TheBrain Local API 2.0");
            c.SwaggerEndpoint("/api/v1/docs.json", "TheBrain Local API 1.1 (version 1)");
            c.RoutePrefix = "api";
            c.InjectStylesheet("/api/swagger-ui/SwaggerDark.css", "screen");
        });
        App.MapGet("/api/swagger-ui/SwaggerDark.css", async (CancellationToken cancellationToken) =>
        {
            using var stream = typeof(Orion.Shared.Controllers.OrionControllerBase).Assembly.GetManifestResourceStream("Orion.Shared.SwaggerDark.css");
            if (stream == null) return Results.NotFound();
            var css = new byte[stream.Length];
            await stream.ReadExactlyAsync(css, cancellationToken);
            return Results.File(css, "text/css");
        }).ExcludeFromDescription();
        App.UseMiddleware<VulcanShared.Middleware.E2EApiKeyMiddleware>();
        App.UseMiddleware<LocalOrionApiKeyMiddleware>();
        App.UseMiddleware<ElectronOnlyMiddleware>();
        App.UseRouting();
        App.UseAuthentication();
        App.UseAuthorization();
        App.MapControllers();
        App.MapLocalMcpServer();
        App.MapFallback("/api/{**path}", context =>
        {
            context.Response.StatusCode = 404;
            return context.Response.WriteAsync($"There is no Local API endpoint at {context.Request.Path}.");
        });
        App.MapFallback(context => context.Response.WriteAsync("page")); // stands in for /_Host
        await App.StartAsync();
        // The asset server finds its controller in the application's assembly: Norvanex under Program, not the test host.
        Environment.SetEnvironmentVariable("DOTNET_APPLICATIONNAME", typeof(AppController).Assembly.GetName().Name);
        App.Services.GetRequiredService<VulcanConfiguration>().ResourcePrefix =
            await AssetServerHost.StartAsync(App.Services, App.Lifetime, App.Services.GetRequiredService<CoreConfiguration>().ApplicationDataDirectory);
        Environment.SetEnvironmentVariable("DOTNET_APPLICATIONNAME", null);
        Windows = App.Services.GetRequiredService<WindowsStandIn>();
        Http = new HttpClient { BaseAddress = new Uri(App.Urls.First()) };
    }

    public HttpRequestMessage Request(HttpMethod method, string path, string? apiKey = null, object? body = null, bool e2e = false)
    {
        var request = new HttpRequestMessage(method, path);
        if (apiKey != null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        if (e2e)
            request.Headers.Add(VulcanShared.Middleware.E2EApiKeyMiddleware.HeaderName, E2EKey);
        if (body != null)
            request.Content = JsonContent.Create(body);
        return request;
    }

    public async Task<JsonElement> SendJsonAsync(HttpMethod method, string path, string? apiKey = null, object? body = null, bool e2e = false)
    {
        using var response = await Http.SendAsync(Request(method, path, apiKey, body, e2e));
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{method} {path}: {(int)response.StatusCode} {text}");
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
    }

    public async Task DisposeAsync()
    {
        await App.StopAsync();
        await App.DisposeAsync();
    }
}

/// <summary>
/// Stands in for the windows (ElectronAppStateManager and each window's NorvanexContainer, not in the build
/// yet): keeps the open tabs and carries out the e2e:* messages as the container does, then signals back.
/// </summary>
public sealed class WindowsStandIn : IAppStateManager
{
    private readonly ICircuitMessageBus _bus;
    private readonly BrainStore _store;
    private readonly VulcanClientInfo _clientInfo;
    public List<AppStateTab> Tabs { get; } = new();
    public Guid? LastCreatedBrainId { get; private set; }

    public WindowsStandIn(ICircuitMessageBus bus, BrainStore store, VulcanClientInfo clientInfo)
    {
        _bus = bus;
        _store = store;
        _clientInfo = clientInfo;
        bus.OnMessage += (_, message) =>
        {
            if (message.Source != CircuitMessageSource.E2E)
                return;
            var payload = JsonDocument.Parse(message.Payload!).RootElement;
            Guid Get(string name) => payload.GetProperty(name).GetGuid();
            switch (message.MessageType)
            {
                case "e2e:open-brain": Activate(Open(Get("brainId"))); break;
                case "e2e:activate-thought":
                    var tab = Open(Get("brainId"));
                    tab.ActiveThoughtId = Get("thoughtId");
                    tab.ActiveThoughtName = _store.TryOpen(tab.BrainId, _clientInfo.UserId)!.GetThoughtAsync(Get("thoughtId"), false).Result.Thought!.Name;
                    Activate(tab);
                    break;
                case "e2e:close-tab": Tabs.RemoveAll(t => t.Id == Get("tabId")); break;
            }
            E2ETestService.SignalCompleted(_bus, payload.GetProperty("correlationId").GetString()!);
        };
    }

    private AppStateTab Open(Guid brainId)
    {
        var tab = Tabs.FirstOrDefault(t => t.BrainId == brainId);
        if (tab == null)
            Tabs.Add(tab = new AppStateTab { Id = Guid.NewGuid(), BrainId = brainId, BrainName = _store.TryOpen(brainId, _clientInfo.UserId)!.Brain.Name });
        return tab;
    }

    private void Activate(AppStateTab tab) => Tabs.ForEach(t => t.IsActive = t == tab);

    public AppState GetAppState()
    {
        var state = new AppState();
        foreach (var tab in Tabs)
        {
            state.Tabs.Add(tab);
            if (tab.IsActive)
                (state.CurrentBrainId, state.CurrentBrainName, state.ActiveThoughtId, state.ActiveThoughtName) = (tab.BrainId, tab.BrainName, tab.ActiveThoughtId, tab.ActiveThoughtName);
        }
        return state;
    }

    public void RaiseContainerActivated(object sender, Guid containerId) { }
    public void SetLastCreatedBrain(Guid brainId) => LastCreatedBrainId = brainId;
}
