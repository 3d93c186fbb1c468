using Deku.Services.Data.Search;
using Deku.Services.Models;
using Deku.Services.Platform;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using TheBrain.Client;
using TheBrain.Client.KillSwitch;
using TheBrain.Client.Sync;
using TheBrain.Client.UpdateChannels;
using TheBrain.Cloud.Core;
using TheBrain.Core;
using TheBrain.Core.Data;
using TheBrain.Core.FileSystem;
using TheBrain.Drawing.SkiaSharp;
using TheBrain.Sys.FileOperations;
using TheBrain.Core.Undo;
using Venus;
using Venus.Services;
using VulcanShared;
using VulcanShared.Commands;
using VulcanShared.Control;
using VulcanShared.Model;
using VulcanShared.Pages;
using VulcanShared.QuickThoughts;
using VulcanShared.Services;

namespace Deku.Services;

/// <summary>Registers the shared services of Deku, VulcanShared, Venus and TheBrain, and the host's platform services.</summary>
public static class DekuServiceRegistration
{
    public static void RegisterAllServices(IServiceCollection services, IConfiguration configuration, CoreConfiguration coreConfiguration,
        VulcanConfiguration vulcanConfiguration, PlatformServices platformServices)
    {
        services.AddSingleton(vulcanConfiguration);
        services.AddSingleton(new DesktopSettings(coreConfiguration));
        services.AddSingleton<IDeviceSettings>(sp => sp.GetRequiredService<DesktopSettings>());
        services.AddSingleton(ReadSettings<CoreSettings>(Path.Combine(coreConfiguration.ApplicationDataDirectory, "core-settings.json")));

        // Brains, their pages and tabs
        services.AddSingleton<VulcanClientInfo>();
        services.AddSingleton<BrainStore>();
        services.AddSingleton<ShortUseBrainContextCache>();
        services.AddSingleton<BrainProvider>();
        services.AddSingleton<BrainIconManager>();
        services.AddSingleton<BrainDataManager>();
        services.AddSingleton<IndexIntegrityChecker>();
        services.AddSingleton<ISearcher, Searcher>();
        services.AddSingleton<ReminderBackgroundService>();
        services.AddSingleton<UndoRedoManager>();
        services.AddSingleton<ApplicationFilePathResolver>();
        services.AddSingleton<IClientLogic, ClientLogic>();
        services.AddSingleton<TheBrain.Client.Connectors.IServerLogicConnectorFactory, TheBrain.Client.Connectors.OfflineServerLogicConnectorFactory>();
        services.AddSingleton<IBrainFilePathResolverFactory, BrainFilePathResolverFactory>();
        services.AddSingleton<ICoreBlobStore, CoreBlobStore>();
        services.AddSingleton<FileDownloadManager>();
        services.AddSingleton<ImageRequestManager>();
        services.AddSingleton<LightSyncedBrainAttachmentHelper.Factory>();
        services.AddSingleton(new VenusConfiguration { FaviconCachePath = Path.Combine(coreConfiguration.ApplicationDataDirectory, "Favicons") });
        services.AddSingleton(new GoogleFontFetcher(Path.Combine(coreConfiguration.ApplicationDataDirectory, "GoogleFonts")));
        services.AddSingleton<BrainPageLocator>();
        services.AddSingleton<BrainsListPageLocator>();
        services.AddSingleton<PageContainerLocator>();
        services.AddSingleton<BrainTabEventBus>();
        services.AddSingleton<ClosedTabHistory>();
        services.AddSingleton<EventBus>();
        services.AddSingleton<Venus.CommandManager.MetaBrainManager>();
        services.AddSingleton<Venus.Services.BrainBoxFileImporter>();
        services.AddSingleton<VulcanShared.Services.AccountSwitchService>();
        services.AddSingleton<DekuStateManager>();
        services.AddScoped<TabState>();
        services.AddScoped<VenusJS>();
        services.AddScoped<VenusSession>();
        services.AddScoped<VulcanJS>();
        services.AddScoped<FocusManager>();
        services.AddScoped<VulcanCommandManager>();
        services.AddScoped<Venus.CommandManager.CommandStatusHub>();
        services.AddScoped<BackgroundOverlayEventManager>();
        services.AddScoped<HostedDialogService>();
        services.AddScoped<PageHistory>();
        services.AddScoped<VulcanShared.Controls.Dialogs.GeneralBrainDialogs>();

        // Quick capture: the notes' uploads and where sent notes go
        services.AddSingleton<QuickThoughtUploadsHost>();
        services.AddSingleton<IQuickThoughtsDataSource, QuickThoughtsInbox>();

        // Start-up, sign-in and the cloud server's checks
        services.AddSingleton<StartupChecksService>();
        services.AddSingleton<DekuStartup>();
        services.AddSingleton<ChannelSignInGate>();
        services.AddSingleton<KillSwitchClientService>();
        services.AddSingleton<ChannelAccessClientService>();
        services.AddSingleton(new CloudConfiguration());
        services.AddSingleton<DekuUserManager>();
        services.AddSingleton<IUserManager, Norvanex.Services.NullUserManager>();
        services.AddSingleton<DeviceInfoService>();
        services.AddSingleton<IDependencyResolver, ServiceProviderDependencyResolver>();
        services.AddSingleton<FileDownloader>();

        // The host's platform services
        var platform = platformServices;
        Add(services, typeof(TheBrain.Client.IHttpClientFactory), platform.HttpClientFactoryType);
        Add(services, typeof(IClipboardService), platform.ClipboardServiceType);
        Add(services, typeof(IUrlOpener), platform.UrlOpenerType);
        if (platform.UrlOpenerType?.IsAssignableTo(typeof(IBrowserLauncher)) == true)
            services.AddSingleton(sp => (IBrowserLauncher)sp.GetRequiredService<IUrlOpener>());
        Add(services, typeof(IDekuBridge), platform.DekuBridgeType);
        Add(services, typeof(INativeCoreUtilities), platform.NativeCoreUtilitiesType);
        Add(services, typeof(INativeClientUtilities), platform.NativeClientUtilitiesType);
        Add(services, typeof(IPlatformUtilities), platform.PlatformUtilitiesType);
        if (platform.WindowTabManagerAccessorType != null) // reads the circuit's own window: one per circuit
            services.AddScoped(typeof(IWindowTabManagerAccessor), platform.WindowTabManagerAccessorType);
        Add(services, typeof(IDekuContainerLocator), platform.DekuContainerLocatorType);
        Add(services, typeof(ILocalizerHelper), platform.LocalizerHelperType);
        Add(services, typeof(IPersistentApplicationState), platform.PersistentApplicationStateType);
        Add(services, typeof(IDeepLinkService), platform.DeepLinkServiceType);
        Add(services, typeof(IUpdateHelper), platform.UpdateHelperType);
        Add(services, platform.BackgroundSyncExecutorType, platform.BackgroundSyncExecutorType);
        Add(services, typeof(IPlatformApp), platform.PlatformAppType);
        Add(services, typeof(IBundledResourceProvider), platform.BundledResourceProviderType);
        Add(services, typeof(INotificationManagerService), platform.NotificationManagerServiceType);
        Add(services, typeof(INativeHandlersBase), platform.NativeHandlersBaseType);
        Add(services, typeof(IAttachmentSourceDirectoryVerifierHelper), platform.AttachmentSourceDirectoryVerifierHelperType);
        Add(services, typeof(IClientSyncOrchestrator), platform.ClientSyncOrchestratorType);
        Add(services, platform.RecentSyncsInfoType, platform.RecentSyncsInfoType);
        Add(services, platform.AttachmentSourceDirectoryVerifierType, platform.AttachmentSourceDirectoryVerifierType);
        Add(services, typeof(IFileSystemEventProcessor), platform.FileSystemEventProcessorType);
        Add(services, platform.AllowProProviderType, platform.AllowProProviderType);
        if (platform.WindowManagerType != null)
        {
            services.AddSingleton(platform.WindowManagerType);
            services.AddSingleton(typeof(IWindowManager), sp => sp.GetRequiredService(platform.WindowManagerType));
        }
        Add(services, typeof(IDeepLinkCoordinator), platform.DeepLinkCoordinatorType);
    }

    /// <summary>A platform service under its interface; one that is also a hosted service is started with the host.</summary>
    private static void Add(IServiceCollection services, Type? serviceType, Type? implementationType)
    {
        if (serviceType == null || implementationType == null)
            return;
        services.AddSingleton(serviceType, implementationType);
        if (implementationType.IsAssignableTo(typeof(IHostedService)))
            services.AddSingleton(sp => (IHostedService)sp.GetRequiredService(serviceType));
    }

    /// <summary>Settings kept as JSON under the application data directory; the defaults when the file is missing or unreadable.</summary>
    public static T ReadSettings<T>(string path) where T : new()
    {
        try
        {
            return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) ?? new T() : new T();
        }
        catch (JsonException)
        {
            return new T();
        }
    }
}
