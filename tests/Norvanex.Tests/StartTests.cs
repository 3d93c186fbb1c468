using System.Globalization;
using Deku.Services;
using Deku.Services.Model;
using Deku.Services.Platform;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Norvanex.Services;
using TheBrain.Client;
using TheBrain.Client.Sync;
using TheBrain.Core;
using TheBrain.Sys;
using VulcanShared.Services;
using Xunit;

namespace Norvanex.Tests;

public class StartTests
{
    private static string Scratch() => Path.Combine(Path.GetTempPath(), "norvanex-start-" + Guid.NewGuid());

    [Fact]
    public void EveryServiceThatRegisterAllServicesRegistersResolves()
    {
        var home = Scratch();
        Environment.SetEnvironmentVariable("HOME", home);
        var core = new CoreConfiguration { ApplicationDataDirectory = Path.Combine(home, "TheBrain"), BrainDataDirectory = Path.Combine(home, "Brains") };
        Directory.CreateDirectory(core.ApplicationDataDirectory);
        File.WriteAllText(Path.Combine(core.ApplicationDataDirectory, "core-settings.json"), """{"UseProxy": true, "ProxyAddress": "proxy.local"}""");

        // As Program: its own registrations before the call, then the platform types that are in the build.
        var builder = Microsoft.AspNetCore.Builder.WebApplication.CreateBuilder(new Microsoft.AspNetCore.Builder.WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        var services = builder.Services;
        services.AddServerSideBlazor();
        services.AddSingleton(BackendPlatformInfo.Create("sig", new Version(15, 0), EnvironmentType.Electron, OsType.Linux, new Version(6, 1), "Linux", "host"));
        services.AddSingleton(core);
        var localizer = new CoreConfigurationLocalizer(core);
        services.AddSingleton<ILocalizer>(localizer);
        services.AddSingleton<ILocalizerSingleton>(localizer);
        var before = services.Count;
        var platformServices = new PlatformServices
        {
            HttpClientFactoryType = typeof(StandardHttpClientFactory),
            ClipboardServiceType = typeof(ElectronClipboardService),
            UrlOpenerType = typeof(ElectronUrlOpener),
            NativeCoreUtilitiesType = typeof(ElectronNativeCoreUtilities),
            NativeClientUtilitiesType = typeof(ElectronNativeCoreUtilities),
            LocalizerHelperType = typeof(DekuLocalizerHelper),
            DeepLinkServiceType = typeof(DeepLinkService),
            PlatformAppType = typeof(ElectronPlatformApp),
            BundledResourceProviderType = typeof(ElectronBundledResourceProvider),
            AttachmentSourceDirectoryVerifierHelperType = typeof(DekuAttachmentSourceDirectoryVerifierHelper),
            ClientSyncOrchestratorType = typeof(ClientSyncOrchestrator),
            RecentSyncsInfoType = typeof(SyncNotificationTracker),
            AttachmentSourceDirectoryVerifierType = typeof(DekuAttachmentSourceDirectoryVerifier),
            FileSystemEventProcessorType = typeof(DekuAttachmentFolderPauses),
            AllowProProviderType = typeof(DekuAllowProProvider),
        };
        DekuServiceRegistration.RegisterAllServices(services, builder.Configuration, core, new VulcanConfiguration(), platformServices);
        services.AddSingleton<INativeClipboard, ElectronNativeClipboard>();
        services.AddSingleton<CircuitMessageBus>();
        services.AddSingleton<ICircuitMessageBus>(sp => sp.GetRequiredService<CircuitMessageBus>());

        using var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateScopes = true });
        using var scope = provider.CreateScope();
        // A circuit's navigation manager starts at the page's address.
        ((Microsoft.AspNetCore.Components.Routing.IHostEnvironmentNavigationManager)scope.ServiceProvider
            .GetRequiredService<Microsoft.AspNetCore.Components.NavigationManager>()).Initialize("http://127.0.0.1/", "http://127.0.0.1/window");
        foreach (var type in services.Skip(before).Select(d => d.ServiceType).Distinct())
            Assert.All(scope.ServiceProvider.GetServices(type), Assert.NotNull);

        Assert.Equal("proxy.local", provider.GetRequiredService<CoreSettings>().ProxyAddress);
        Assert.False(provider.GetRequiredService<DekuAllowProProvider>().AllowPro);
    }

    [Fact]
    public void AnUnreadableSettingsFileStartsFromTheDefaults()
    {
        var path = Path.Combine(Scratch(), "core-settings.json");
        Assert.False(DekuServiceRegistration.ReadSettings<CoreSettings>(path).UseProxy);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "{ not json");
        Assert.Null(DekuServiceRegistration.ReadSettings<CoreSettings>(path).ProxyAddress);
    }

    [Fact]
    public void CultureGuardPutsANonGregorianCultureOnTheGregorianCalendarOnce()
    {
        var (culture, threadDefault) = (CultureInfo.CurrentCulture, CultureInfo.DefaultThreadCurrentCulture);
        try
        {
            CultureInfo.CurrentCulture = new CultureInfo("th-TH");
            Assert.IsType<ThaiBuddhistCalendar>(CultureInfo.CurrentCulture.DateTimeFormat.Calendar);

            Assert.NotNull(CultureGuard.NormalizeCalendar());
            Assert.IsType<GregorianCalendar>(CultureInfo.CurrentCulture.DateTimeFormat.Calendar);
            Assert.Equal("th-TH", CultureInfo.CurrentCulture.Name);
            Assert.Equal(2024, DateTime.Parse("2024-03-01").Year);
            Assert.Null(CultureGuard.NormalizeCalendar());
        }
        finally
        {
            (CultureInfo.CurrentCulture, CultureInfo.DefaultThreadCurrentCulture) = (culture, threadDefault);
        }
    }

    [Fact]
    public void LocalizerReadsTheShippedStringsAndFallsBackToTheKey()
    {
        ILocalizer localizer = new CoreConfigurationLocalizer(new CoreConfiguration());

        Assert.Equal("OK", localizer["Button.OK"]);
        Assert.Equal("40% downloaded", localizer.Format("UpdateDialog.DownloadingProgress", 40));
        Assert.Equal("No.Such.Key", localizer["No.Such.Key"]);
        Assert.Equal("OK", Localization.GetText("Button.OK", 0, false));
    }

    [Fact]
    public void AttachmentFolderPausesHoldUntilEveryHandleIsDisposed()
    {
        var pauses = new DekuAttachmentFolderPauses();
        var first = pauses.GetPauseHandle("/brains/a", false);
        var second = pauses.GetPauseHandle("/brains/a", false);
        Assert.True(pauses.IsPaused("/brains/a"));
        Assert.False(pauses.IsPaused("/brains/b"));

        first.Dispose();
        first.Dispose();
        Assert.True(pauses.IsPaused("/brains/a"));
        second.Dispose();
        Assert.False(pauses.IsPaused("/brains/a"));

        using (pauses.GetPauseHandle(null, true))
            Assert.True(pauses.IsPaused("/brains/b"));
    }
}

public class StartedProgramTests
{
    [Fact]
    public async Task TheStartedProgramServesItsFirstWindowsPageAndTheAppState()
    {
        var program = await StartedProgram.StartAsync();
        var window = ElectronNET.API.Electron.WindowManager.BrowserWindows.First(w => w.Url != null);
        var page = new HttpRequestMessage(HttpMethod.Get, new Uri(window.Url!).PathAndQuery);
        page.Headers.UserAgent.ParseAdd("Mozilla/5.0 Electron/38");
        using var response = await program.Http.SendAsync(page);
        Assert.Contains("<html", await response.Content.ReadAsStringAsync());
        var state = await program.SendJsonAsync(HttpMethod.Get, "/api/app/state", program.LocalUserKey);
        Assert.False(state.GetProperty("isLoggedIn").GetBoolean());
    }
}
