using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Norvanex.Components;
using Norvanex.Controllers;
using Norvanex.Services;
using Deku.Services;
using Deku.Services.Deployment;
using Deku.Services.Model;
using Deku.Services.Platform;
using ElectronNET.API;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components.Server.Circuits;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Primitives;
using Swashbuckle.AspNetCore.Filters;
using TheBrain.Client;
using TheBrain.Client.Sync;
using TheBrain.Core;
using TheBrain.Core.Model;
using VulcanShared;
using VulcanShared.Control;
using VulcanShared.Model;
using VulcanShared.Pages;
using VulcanShared.Pages.ContentWindow;
using VulcanShared.QuickThoughts;
using VulcanShared.Services;
using VulcanShared.Services.ExternalAuth;
using NLog;
using TheBrain.Sys;
using Venus.Services;

namespace Norvanex
{
    public class Program
    {
        private static readonly TheBrain.Sys.Logging.ILogger Logger = TheBrain.Sys.Logging.LogManager.GetLogger("Norvanex.Program");

        public static void Main(string[] args)
        {
            // The new backend has been seen starting with a non-Gregorian calendar active
            // on one machine. DateTime parsing then dropped the year and produced dates
            // decades too far apart. Putting the culture on the Gregorian calendar removes
            // that failure before any date in a brain file or from the server is read.
            // See CultureGuard for which machines are affected and what else was ruled out.
            string cultureFailure = CultureGuard.NormalizeCalendar();
            // NormalizeCalendar returns null when it has nothing to report. Any message it returns
            // is logged at Info level, and startup continues either way.
            if (cultureFailure != null)
            {
                Logger.Info(TheBrain.Sys.Logging.LogMessage.Create(cultureFailure));
            }

            // Minimum thread pool threads - prevents cold-start starvation/deadlocks
            // Without this, .NET uses processor count which is too low for I/O-heavy workloads
            var minWorkerThreads = Math.Max(Environment.ProcessorCount * 4, 32);
            // Only the current completion-port minimum is read. The worker minimum is always
            // replaced by the computed value.
            ThreadPool.GetMinThreads(out _, out var minCompletionPortThreads);
            // Worker minimum is four per core with a floor of 32. For example, 4 cores gives
            // max(16, 32) = 32, and 16 cores gives 64. The completion-port minimum is raised to at
            // least the same number and is never lowered.
            ThreadPool.SetMinThreads(minWorkerThreads, Math.Max(minCompletionPortThreads, minWorkerThreads));

            // Clear HttpClient's proxy resolution at the framework level only for loopback
            // endpoints — localhost, 127.0.0.1, and ::1. Otherwise IE proxy auto-detection (WPAD)
            // gets queried on every HttpClient construction and SslStream handshake, which can
            // cause hangs during cold start when the WPAD query/wait chain is slow.
            //
            // We must preserve proxy for non-loopback traffic because users on corporate networks
            // need it for legacy external APIs.
            HttpClient.DefaultProxy = new LoopbackBypassProxy(HttpClient.DefaultProxy);

            // Last-chance handlers for exceptions that escape normal try/catch.
            // These prevent the app from dying silently when .NET abandons a session.
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                // Suppress Socket.IO bridge errors
                if (e.ExceptionObject is Exception ex && ex.Message.Contains("Cannot access socket bridge"))
                {
                    // Returning early only skips the log and the NLog shutdown. An unhandled
                    // exception still ends the process, because this handler cannot keep it alive.
                    return; // Don't log, don't respond
                }

                Logger.Error(TheBrain.Sys.Logging.LogMessage.Create($"Unhandled exception: {e.ExceptionObject}"));
                // Flushes and closes the NLog targets so the line above reaches disk before the
                // process terminates.
                global::NLog.LogManager.Shutdown();
            };

            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                // Suppress Socket.IO bridge errors
                if (e.Exception.InnerException?.Message.Contains("Cannot access socket bridge") == true ||
                    e.Exception.Message.Contains("Cannot access socket bridge"))
                {
                    // Marked observed in both branches, so neither a suppressed nor a logged
                    // exception is escalated if the runtime is configured to throw on unobserved
                    // task exceptions.
                    e.SetObserved();
                    return;
                }

                Logger.Error(TheBrain.Sys.Logging.LogMessage.Create($"Unobserved task exception: {e.Exception}"));
                e.SetObserved();
            };

            var options = new WebApplicationOptions
            {
                Args = args,
                ContentRootPath = AppContext.BaseDirectory
            };

            var builder = WebApplication.CreateBuilder(options);

            // Set AppVersion BEFORE any classes access it (ApplicationFilePathResolver
            // constructor reads it during DI registration, which happens before Build())
            DekuUtilities.AppVersion = Assembly.GetExecutingAssembly().GetName().Version;

            builder.Host.UseDefaultServiceProvider(options =>
            {
                // With scope validation off, a singleton that resolves a scoped service does not
                // throw; it keeps the first instance it received.
                options.ValidateScopes = false;
                // With build validation off, a registration whose dependencies cannot be satisfied
                // fails only when it is first resolved, not at Build().
                options.ValidateOnBuild = false;
            });

            // Must run before CoreConfiguration.GetConfiguration and
            // VulcanConfiguration.GetConfiguration read the configuration, so they see expanded
            // paths.
            ExpandPlaceholders(builder.Configuration);
            builder.Services.AddRazorPages();
            builder.Services.AddControllers();
            builder.Services.AddServerSideBlazor(options =>
                {
                    // A circuit stops sending render batches once 10 remain unacknowledged by the
                    // browser.
                    options.MaxBufferedUnacknowledgedRenderBatches = 10;

                    // Extend circuit retention for desktop app
                    // These settings help when the app is backgrounded (minimized/hidden)
                    // The circuit stays alive much longer, so returning to the app is instant
                    // Use DisconnectedCircuitRetentionPeriod to keep disconnected circuits alive for longer
                    // Set to 30 days so users can work offline for a month without losing state
                    // Memory impact: ~1-5MB per retained circuit with 10 open pages = max ~250MB
                    options.DisconnectedCircuitRetentionPeriod = TimeSpan.FromDays(30);
                    // Beyond 50 disconnected circuits, the oldest are evicted regardless of the
                    // 30-day period.
                    options.DisconnectedCircuitMaxRetained = 50;

                    // Sends exception details to the browser instead of a generic error message.
                    options.DetailedErrors = true;
                })
                .AddHubOptions(options =>
                {
                    // Increase maximum message size to 50MB to handle large responses
                    // This allows sendResponse from quick thoughts dialog to succeed
                    options.MaximumReceiveMessageSize = 52428800; // 50MB
                });

            builder.Services.AddElectron();

            builder.Services.AddHttpContextAccessor();

            builder.Services.AddHttpClient();

            // Detect OS type
            var osType = OperatingSystem.IsWindows() ? OsType.Windows :
                         OperatingSystem.IsMacOS() ? OsType.Mac :
                         OperatingSystem.IsAndroid() ? OsType.Android :
                         OperatingSystem.IsIOS() ? OsType.iOS :
                         OperatingSystem.IsLinux() ? OsType.Linux : OsType.Unknown;

            // Get device name
            var deviceName = MachineSignatureHelper.GetMachineSignature();

            // Build BackendPlatformInfo directly — an assembly version with only a major number falls back to 15.0.0.0
            var assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
            var appVersion = (assemblyVersion.Minor == 0 && assemblyVersion.Build == 0 && assemblyVersion.Revision == 0)
                ? new Version(15, 0, 0, 0)
                : assemblyVersion;

            // The device signature comes from MachineSignatureHelper, while deviceName is the
            // plain machine name. The two fields differ.
            var backendPlatformInfo = BackendPlatformInfo.Create(
                signature: deviceName,
                version: appVersion,
                environmentType: EnvironmentType.Electron,
                osType: osType,
                osVersion: Environment.OSVersion.Version,
                osVersionString: Environment.OSVersion.VersionString,
                deviceName: Environment.MachineName);
            backendPlatformInfo.IsElectron = true;

            // True for a run with THEBRAIN_ISOLATED_DATA set, whether it was started from the worktree or
            // from the installed app's binary. Reported on the device so every dev box stays identifiable
            // in the admin's device list.
            backendPlatformInfo.IsIsolatedDevelopmentRun = DevelopmentIsolation.IsIsolated;

            builder.Services.AddSingleton(backendPlatformInfo);

            // Set DekuUtilities properties - convert OSType to string for service couriers (e.g., "Windows10")
            DekuUtilities.OperatingSystemName = $"{backendPlatformInfo.OsTypeString} {backendPlatformInfo.OsVersion}";

            var coreConfiguration = CoreConfiguration.GetConfiguration(builder.Configuration);
            // Runs after GetConfiguration and assigns both WorkingDirectory and BrainDataDirectory
            // on every branch. Configured values for these two are therefore always overwritten.
            SetDirectories(coreConfiguration);
            builder.Services.AddSingleton(coreConfiguration);

            // Register the runtime localizer as a singleton before anything else builds. It resolves
            // the bundled strings files and loads Deku's on first use, so it is worth having ready
            // instead of per-scope.
            var coreConfigurationLocalizer = new CoreConfigurationLocalizer(coreConfiguration);
            // One instance serves both interfaces, so either one sees the same loaded strings.
            builder.Services.AddSingleton<ILocalizer>(coreConfigurationLocalizer);
            builder.Services.AddSingleton<ILocalizerSingleton>(coreConfigurationLocalizer);
     
            // Depends on ApplicationDataDirectory from the configuration read above, so it cannot
            // move ahead of GetConfiguration.
            string? logOutputDirectory = Path.Combine(coreConfiguration.ApplicationDataDirectory, "Logs");
            TheBrain.Sys.Logging.LogManager.SetLogOutputDirectory(logOutputDirectory);            
            coreConfiguration.LogFilePath = Path.Combine(logOutputDirectory, "Output.log");
            var useDebugMode = false;

            Logger.Info(TheBrain.Sys.Logging.LogMessage.Create("================================================================"));
            Logger.Info(TheBrain.Sys.Logging.LogMessage.Create($"STARTING THEBRAIN NORVANEX {(useDebugMode ? "[DEBUG]" : "[RELEASE]")}..."));
            Logger.Info(TheBrain.Sys.Logging.LogMessage.Create("================================================================"));
            Logger.Info(TheBrain.Sys.Logging.LogMessage.Create($">>>> Build time: {BuildInfoUtility.GetBuildDate(typeof(Program).Assembly)} <<<<"));
            Logger.Info(TheBrain.Sys.Logging.LogMessage.Create("Platform OS: " + DekuUtilities.OperatingSystemName));
            Logger.Info(TheBrain.Sys.Logging.LogMessage.Create("Device Name: " + backendPlatformInfo.DeviceName));
            Logger.Info(TheBrain.Sys.Logging.LogMessage.Create("Application Version: " + backendPlatformInfo.ApplicationVersion.ToString()));
            Logger.Info(TheBrain.Sys.Logging.LogMessage.Create(".NET Runtime: " + System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription));
            Logger.Info(TheBrain.Sys.Logging.LogMessage.Create("Content Root: " + AppContext.BaseDirectory));
            if (DevelopmentIsolation.IsIsolated)
            {
                Logger.Info(TheBrain.Sys.Logging.LogMessage.Create($"This development run keeps its data apart from the installed app, under {DevelopmentIsolation.RootDirectory}. Set THEBRAIN_USE_PRODUCTION_DATA=true to use the installed app's data."));
            }
            else if (DevelopmentIsolation.IsDevelopmentRun)
            {
                Logger.Info(TheBrain.Sys.Logging.LogMessage.Create("This development run uses the installed app's data, because THEBRAIN_USE_PRODUCTION_DATA is set."));
            }
            Logger.Info(TheBrain.Sys.Logging.LogMessage.Create("ApplicationDataDirectory: " + coreConfiguration.ApplicationDataDirectory));
            Logger.Info(TheBrain.Sys.Logging.LogMessage.Create("BrainDataDirectory: " + coreConfiguration.BrainDataDirectory));
            Logger.Info(TheBrain.Sys.Logging.LogMessage.Create("WorkingDirectory: " + coreConfiguration.WorkingDirectory));
            Logger.Info(TheBrain.Sys.Logging.LogMessage.Create("Log File: " + coreConfiguration.LogFilePath));
            // Records which Electron main process this launch attached to so the log shows which
            // one is keeping this process alive.
            Logger.Info(TheBrain.Sys.Logging.LogMessage.Create("Electron main process: " + ElectronShutdownGuard.DescribeElectronProcessStart()));

            // Enterprise settings are loaded only on Windows and receive the version computed
            // above, not the raw assembly version.
            if (OperatingSystem.IsWindows())
            {
                EnterpriseConfiguration.Load(backendPlatformInfo.ApplicationVersion);
            }

            var vulcanConfiguration = VulcanConfiguration.GetConfiguration(builder.Configuration);
            builder.Services.AddSingleton(vulcanConfiguration);

            // Configure platform services
            var platformServices = new PlatformServices
            {
                HttpClientFactoryType = typeof(StandardHttpClientFactory),
                ClipboardServiceType = typeof(ElectronClipboardService),
                UrlOpenerType = typeof(ElectronUrlOpener),
                DekuBridgeType = typeof(ElectronDekuBridge),
                NativeCoreUtilitiesType = typeof(ElectronNativeCoreUtilities),
                NativeClientUtilitiesType = typeof(ElectronNativeCoreUtilities),
                PlatformUtilitiesType = typeof(ElectronPlatformUtilities),
                WindowTabManagerAccessorType = typeof(ElectronWindowTabManagerAccessor),
                DekuContainerLocatorType = typeof(ElectronDekuContainerLocator),
                LocalizerHelperType = typeof(DekuLocalizerHelper),
                PersistentApplicationStateType = typeof(ElectronPersistentApplicationState),
                DeepLinkServiceType = typeof(DeepLinkService),
                UpdateHelperType = typeof(ElectronUpdateHelper),
                BackgroundSyncExecutorType = typeof(BackgroundSyncExecutor),
                PlatformAppType = typeof(ElectronPlatformApp),
                BundledResourceProviderType = typeof(ElectronBundledResourceProvider),
                NotificationManagerServiceType = typeof(WindowsNotificationManagerService),
                NativeHandlersBaseType = null, // Electron-specific handlers registered separately
                AttachmentSourceDirectoryVerifierHelperType = typeof(DekuAttachmentSourceDirectoryVerifierHelper),
                ClientSyncOrchestratorType = typeof(ClientSyncOrchestrator),
                RecentSyncsInfoType = typeof(SyncNotificationTracker),
                AttachmentSourceDirectoryVerifierType = typeof(DekuAttachmentSourceDirectoryVerifier),
                FileSystemEventProcessorType = typeof(DekuAttachmentFolderPauses),
                AllowProProviderType = typeof(DekuAllowProProvider),
                WindowManagerType = typeof(ElectronWindowManager),
                DeepLinkCoordinatorType = typeof(ElectronDeepLinkCoordinator)
            };

            // Register Electron-specific printer (PDF printing with preview)
            builder.Services.AddSingleton<ElectronPdfExporter>();
            // Packages the bundled "quick help" brain guide as a PDF and shows
            // it with the shared viewer. See HelpBrainGuidePdfMaker.
            builder.Services.AddSingleton<HelpBrainGuidePdfMaker>();
            builder.Services.AddSingleton<ElectronTitleBarService>();
            builder.Services.AddSingleton<DevToolsAccessService>();
            builder.Services.AddSingleton<ElectronQuickCaptureHotkeyService>();
            // The interface forwards to the concrete singleton, so both resolve to one instance.
            // Registering the interface with its own type would create a second instance.
            builder.Services.AddSingleton<IQuickCaptureHotkeyService>(sp =>
                sp.GetRequiredService<ElectronQuickCaptureHotkeyService>());
            builder.Services.AddSingleton<ElectronTrayResidencyService>();
            builder.Services.AddSingleton<ITrayResidencyService>(sp =>
                sp.GetRequiredService<ElectronTrayResidencyService>());
            builder.Services.AddSingleton<IQuickCaptureShimStatus, ElectronQuickCaptureShimStatus>();

            // Register all Deku and VulcanShared services using DekuServiceRegistration
            DekuServiceRegistration.RegisterAllServices(builder.Services, builder.Configuration, coreConfiguration, vulcanConfiguration, platformServices);

            // === API SERVICES FOR MCP ENDPOINT ===
            var orionConfig = Orion.Shared.Model.OrionConfiguration.GetConfiguration(builder.Configuration);
            builder.Services.AddSingleton(orionConfig);

            // ============================================================
            // LOCAL API AUTH (Orion.Shared)
            // ============================================================
            builder.Services.AddSingleton<Orion.Shared.Middleware.IOrionClientSettings, Norvanex.Services.LocalOrionClientSettings>();
            // Forwards to the BrainStore singleton rather than creating a second store.
            builder.Services.AddSingleton<Orion.Shared.Controllers.IOrionBrainStore>(sp => sp.GetRequiredService<BrainStore>());

            builder.Services.AddAuthentication()
                .AddScheme<Microsoft.AspNetCore.Authentication.AuthenticationSchemeOptions, Norvanex.Services.LocalOrionApiKeyAuthenticationHandler>(
                    "OrionApiKey", null);

            builder.Services.AddAuthorization(options =>
            {
                // Endpoints that ask for authorization with no named policy must authenticate
                // through the OrionApiKey scheme.
                options.DefaultPolicy = new Microsoft.AspNetCore.Authorization.AuthorizationPolicyBuilder("OrionApiKey")
                    .RequireAuthenticatedUser()
                    .Build();
                // With no fallback policy, endpoints that carry no authorization metadata, such as
                // the Blazor hub and pages, need no API key.
                options.FallbackPolicy = null;
            });

            builder.Services.AddControllers(options =>
            {
                options.Conventions.Add(new Norvanex.Services.OrionApiRoutePrefixConvention());
                // Versioning applies only to controllers from the Orion.Shared assembly plus
                // AppController. Other controllers in this app are left unversioned.
                options.Conventions.Add(new Orion.Shared.OrionApiVersionConvention(
                    controller => controller.ControllerType.Assembly == typeof(Orion.Shared.Controllers.OrionControllerBase).Assembly
                        || controller.ControllerType == typeof(Norvanex.Controllers.AppController)));
                // Inserted at index 0 so the JSON Patch formatter is tried before the default JSON
                // input formatter.
                options.InputFormatters.Insert(0, Orion.Shared.JsonPatchInputFormatterHelper.Get());
            }).AddApplicationPart(typeof(Orion.Shared.Controllers.OrionControllerBase).Assembly);

            const string LocalApiDescription = """
                Welcome to the TheBrain Local API. You can try out the API right here on this page:

                * Find your API key in the desktop app under **Settings > User > Local API**.
                * Click the `Authorize` button below, paste your key, click `Authorize` then `Close`.
                * Click an endpoint to view its documentation.
                * Click the `Try it out` button, fill out the required items and click the `Execute` button.
                * The resulting request and response are displayed.

                You can also see example projects for <a href="https://samples.example/quickstart-blazor" target="_blank">Blazor</a>,
                <a href="https://samples.example/quickstart-python" target="_blank">Python</a>,
                and <a href="https://samples.example/quickstart-node" target="_blank">Node</a>
                on GitHub. Note that these examples target the cloud API — to use them locally, replace the base URL with this server's address (<code>http://localhost:{port}/api/v2/</code> for version 2, or <code>http://localhost:{port}/api/</code> for version 1) and use your local API key.

                <hr/>

                **App Control** endpoints (under <code>/api/v2/app</code>, and <code>/api/app</code> in version 1) are unique to the local API and let you read and change the desktop application state — get the active brain and thought, open brains, navigate to thoughts, etc. These are not available in the cloud API.
                """;

            builder.Services.AddSwaggerGen(c =>
            {
                Orion.Shared.OrionSwaggerConfiguration.AddVersionedDocuments(c, "TheBrain Local API", "1.1", "2.0", LocalApiDescription);
                Orion.Shared.OrionSwaggerConfiguration.AddOrionSecurity(c);
                Orion.Shared.OrionSwaggerConfiguration.AddOrionXmlComments(c);
            });
            builder.Services.AddSwaggerExamplesFromAssemblyOf<Orion.Shared.Controllers.OrionControllerBase>();

            // MCP (Model Context Protocol) server for AI agent access to TheBrain
            builder.Services.AddLocalMcpServer(Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0));

            // App rating service for store review prompts
            builder.Services.AddSingleton<AppRatingService>(sp =>
            {
                // The services are resolved inside the factory, so the singleton is built on first
                // request. It is requested at startup below.
                var config = sp.GetRequiredService<CoreConfiguration>();
                var undoRedoManager = sp.GetRequiredService<TheBrain.Core.Undo.UndoRedoManager>();
                var urlOpener = sp.GetRequiredService<IUrlOpener>();
                var platformInfo = sp.GetRequiredService<BackendPlatformInfo>();
                return new AppRatingService(config, undoRedoManager, urlOpener, platformInfo);
            });

            // IAppStateManager - Electron implementation that wires ViewModel functions to Electron window events
            builder.Services.AddSingleton<ElectronAppStateManager>();
            // Same forwarding pattern, so IAppStateManager and ElectronAppStateManager share one
            // instance.
            builder.Services.AddSingleton<IAppStateManager>(sp =>
                sp.GetRequiredService<ElectronAppStateManager>());

            // ICoreAppActions - Shared app actions (capture + control) callable by both ViewModel and Deku interaction layers.
            // Scoped so it resolves to the same instance injected into the scoped ViewModel (e.g. DekuViewModel).
            builder.Services.AddScoped<VulcanShared.Services.ICoreAppActions,
                                       VulcanShared.Services.CoreAppActions>();

            // E2E test service — handles all e2e.test.* DekuAction routing.
            builder.Services.AddScoped<VulcanShared.Services.IE2ETestService,
                                       VulcanShared.Services.E2ETestService>();

            // External auth provider for Social Studio OAuth caching (keeps SocialClient out of VulcanShared).
            builder.Services.AddSingleton<IExternalAuthProvider,
                                         ElectronExternalAuthProvider>();

            // Account external-auth exchange service (license key ↔ JWT). Shared with iOS/Android via Deku.Services.
            builder.Services.AddSingleton<IExternalAuthExchangeService,
                                         DekuExternalAuthExchangeService>();

            // Register IDekuContainerLocator — references Norvanex.Services.ElectronDekuContainerLocator (which has InitializeAsync)
            builder.Services.AddSingleton<ElectronDekuContainerLocator>(sp =>
                (ElectronDekuContainerLocator)sp.GetRequiredService<IDekuContainerLocator>());

            // Platform-specific transient interaction manager (Electron/MAUI iOS/Android per project)
            builder.Services.AddTransient<VulcanInteractionManager, Deku.Services.DekuInteractionManager>();

            // Core interaction manager, also resolvable by its concrete type
            builder.Services.AddTransient<Deku.Services.DekuInteractionManager>();

            // Register platform-specific services
            if (OperatingSystem.IsWindows())
            {
                // Only Windows, macOS and Linux get an IFileOpener. On any other platform none is
                // registered.
                builder.Services.AddScoped<VulcanShared.Services.IFileOpener, Norvanex.Services.WindowsFileOpener>();
            }
            else if (OperatingSystem.IsMacOS())
            {
                builder.Services.AddScoped<VulcanShared.Services.IFileOpener, Norvanex.Services.MacFileOpener>();
            }
            else if (OperatingSystem.IsLinux())
            {
                builder.Services.AddScoped<VulcanShared.Services.IFileOpener, Norvanex.Services.LinuxFileOpener>();
            }

            // Register native clipboard for Ctrl+V image paste via JS interop
            if (OperatingSystem.IsWindows())
            {
                builder.Services.AddSingleton<INativeClipboard, WindowsNativeClipboard>();
            }
            else if (OperatingSystem.IsMacOS())
            {
                builder.Services.AddSingleton<INativeClipboard, MacNativeClipboard>();
            }
            else if (OperatingSystem.IsLinux())
            {
                // Linux goes through the Electron clipboard, while Windows and macOS use native
                // implementations.
                builder.Services.AddSingleton<INativeClipboard, ElectronNativeClipboard>();
            }

            // Register file type accessor for copy/paste and sync of OS file associations (not yet implemented on macOS or Linux)
            if (OperatingSystem.IsWindows())
            {
                builder.Services.AddSingleton<IFileTypeAccessor, WindowsFileTypeAccessor>();
            }
            else
            {
                builder.Services.AddSingleton<IFileTypeAccessor, DefaultFileTypeAccessor>();
            }

            // Register TemplateService (stateful — required by Athena settings and sync services)
            builder.Services.AddScoped<TemplateService>();

            // Register IDekuWidgetProvider (scoped)
            builder.Services.AddScoped<VulcanShared.Services.IDekuWidgetProvider,
                Deku.Services.DekuWidgetProvider>();

            // Register IMainThreadDispatcher (Electron implementation)
            builder.Services.AddScoped<Deku.Services.Platform.IMainThreadDispatcher,
                                       Norvanex.Services.ElectronMainThreadDispatcher>();

            // Register INativeHandlersBase (Electron-specific file opening and path handling)
            builder.Services.AddSingleton<Deku.Services.Deployment.IPlatformUpdateLogic, Norvanex.Services.ElectronPlatformUpdateLogic>();
            builder.Services.AddSingleton<Deku.Services.Platform.INativeHandlersBase,
                                         Norvanex.Services.ElectronNativeHandlers>();

            // Queue for .brz files that arrive before the bridge is ready (macOS open-file)
            builder.Services.AddSingleton<Norvanex.Services.BrzFileOpenQueue>();

            // Browser view / recycling pool
            builder.Services.AddSingleton<Norvanex.Services.ElectronBrowserViewManager>();

            // Register IWebEmbedRenderer (electron native WebView for web embed thought type)
            builder.Services.AddTransient<VulcanShared.Services.IWebEmbedRenderer,
                                         Norvanex.Services.ElectronWebEmbedRenderer>();

            // Register IWindowTabManager (Electron per-window implementation)
            // Scoped matches Blazor Server semantics: each circuit (per browser window)
            // gets its own tab manager, not a shared process-wide singleton.
            builder.Services.AddScoped<Deku.Services.IWindowTabManager,
                                      Norvanex.Services.ElectronWindowTabManager>();

            // Register Electron-specific services (needed by Electron classes that inject concrete types)
            builder.Services.AddSingleton<Norvanex.Services.ElectronDekuBridge>(sp =>
                (ElectronDekuBridge)sp.GetRequiredService<VulcanShared.Services.IDekuBridge>());
            // The cast assumes the interface registration resolves to this concrete type.
            // Otherwise the first resolve throws InvalidCastException.
            builder.Services.AddSingleton<ElectronPersistentApplicationState>(sp =>
                (ElectronPersistentApplicationState)sp.GetRequiredService<Deku.Services.Platform.IPersistentApplicationState>());
            builder.Services.AddSingleton<VulcanShared.Services.IAccountLayoutHost, Norvanex.Services.ElectronAccountLayoutHost>();

            // Register ICrossWindowTabService (Electron - cross-window tab management)
            // Each Blazor circuit resolves its own instance via IWindowTabManager
            builder.Services.AddScoped<ICrossWindowTabService,
                                      ElectronCrossWindowTabService>();

            // Register ElectronGlobalWebViewPoolManager as singleton so it's the same instance
            // used by static ElectronWindowManager methods (pool mode windows)
            builder.Services.AddSingleton<Norvanex.Services.ElectronGlobalWebViewPoolManager>();

            // Register CircuitMessageBus (singleton)
            builder.Services.AddSingleton<VulcanShared.Services.CircuitMessageBus>();
            builder.Services.AddSingleton<VulcanShared.Services.ICircuitMessageBus>(sp =>
                sp.GetRequiredService<VulcanShared.Services.CircuitMessageBus>());

            // Register ElectronDeepLinkCoordinator (singleton, IHostedService, IDeepLinkCoordinator)
            builder.Services.AddSingleton<Norvanex.Services.ElectronDeepLinkCoordinator>(sp =>
                (Norvanex.Services.ElectronDeepLinkCoordinator)sp.GetRequiredService<IDeepLinkCoordinator>());

            // Register ElectronCircuitContext (scoped - per-circuit)
            builder.Services.AddScoped<Norvanex.Services.ElectronCircuitContext>();
            // Within one circuit, ICircuitContext and ElectronCircuitContext are the same object.
            builder.Services.AddScoped<ICircuitContext>(sp =>
                sp.GetRequiredService<Norvanex.Services.ElectronCircuitContext>());

            // Poisoned-module recovery for Blazor Server (scoped - per-circuit)
            builder.Services.AddScoped<VulcanShared.Services.CircuitSupervision.IPoisonedModuleRecovery,
                                       Norvanex.Services.PoisonedModuleRecovery>();

            // Register LoggingCircuitHandler (scoped - per-circuit)
            builder.Services.AddScoped<CircuitHandler, LoggingCircuitHandler>();

            // Register CrossCircuitOverlayService (scoped - per-circuit, tracks broadcast overlays)
            builder.Services.AddScoped<CrossCircuitOverlayService>();
            // A scoped forward resolves to the instance of the same circuit scope, so the
            // interface and the handler below share state.
            builder.Services.AddScoped<VulcanShared.Services.ICrossCircuitOverlayService>(sp =>
                sp.GetRequiredService<CrossCircuitOverlayService>());

            // Register CrossCircuitOverlayService as CircuitHandler so Blazor calls
            // OnCircuitOpenedAsync once at circuit start — subscribing to message bus
            // directly in constructor would re-fire on every reconnect, erasing the toast
            builder.Services.AddScoped<CircuitHandler>(sp =>
                sp.GetRequiredService<CrossCircuitOverlayService>());

            // Register ElectronDialogWindowService (scoped - Electron-only out-of-process dialogs)
            // DRAGONS: MUST be scoped (like IQuickDialogService) so each Blazor circuit gets its own
            // dialog instance with circuit-specific JSRuntime. Singleton would cause all circuits to
            // share one dialog, breaking multi-window support.
            builder.Services.AddScoped<VulcanShared.Services.IDialogWindowService,
                                       Norvanex.Services.ElectronDialogWindowService>();

            // Local (this device) file picker / file association status for the Files dialog
            builder.Services.AddScoped<VulcanShared.Pages.ContentWindow.ILocalFileDialogs,
                                       Norvanex.Services.ElectronLocalFileDialogs>();
            builder.Services.AddSingleton<VulcanShared.Pages.ContentWindow.IRecentLocalFiles,
                                           Norvanex.Services.ElectronRecentLocalFiles>();
            // The isolation check comes first so it overrides every platform branch. On a platform
            // matching none of them, no ILocalFileAssociations is registered.
            if (DevelopmentIsolation.IsIsolated)
            {
                // A development run with THEBRAIN_ISOLATED_DATA set must not change what the machine's
                // file association opens this app with. The worktree's build tree is overwritten by the
                // next build, so pointing the association at a binary there leaves it pointing at one
                // that no longer exists. And the file association in place is someone's work; a
                // development run has no business changing the user's default app.
                builder.Services.AddSingleton<ILocalFileAssociations,
                                              Norvanex.Services.IsolatedLocalFileAssociations>();
            }
            else if (OperatingSystem.IsMacOS())
            {
                builder.Services.AddSingleton<ILocalFileAssociations,
                                              Norvanex.Services.MacLocalFileAssociations>();
            }
            else if (OperatingSystem.IsWindows())
            {
                builder.Services.AddSingleton<ILocalFileAssociations,
                                              Norvanex.Services.WindowsLocalFileAssociations>();
            }
            else if (OperatingSystem.IsLinux())
            {
                builder.Services.AddSingleton<ILocalFileAssociations,
                                              Norvanex.Services.LinuxLocalFileAssociations>();
            }

            // Drag feedback — one circuit, so no coordination needed; the overlay renders in the same window it cleans up.
            builder.Services.AddScoped<VulcanShared.Services.IDragFeedbackWrapper,
                                      Norvanex.Services.ElectronDragFeedbackService>();

            // Cursor tracking for the lightbulb window
            builder.Services.AddSingleton<Venus.Services.ICursorTracker,
                                         Norvanex.Services.ElectronCursorTracker>();

            builder.Services.AddSingleton<Norvanex.Services.ElectronWindowStateService>();
            builder.Services.AddSingleton<VulcanShared.Services.IWindowStateService>(sp =>
                sp.GetRequiredService<Norvanex.Services.ElectronWindowStateService>());

            builder.Services.AddSingleton<Norvanex.Services.ElectronWindowControlActionService>();
            builder.Services.AddSingleton<VulcanShared.Services.IWindowControlActionService>(sp =>
                sp.GetRequiredService<Norvanex.Services.ElectronWindowControlActionService>());

            builder.Services.AddSingleton<Venus.Services.IFullscreenService,
                                         Norvanex.Services.ElectronFullscreenService>();

            // Linux only — the screen color picker goes through the desktop portal there.
            if (OperatingSystem.IsLinux())
            {
                // IScreenColorPicker is registered only here, so on other platforms it does not
                // resolve.
                builder.Services.AddSingleton<Venus.Services.IScreenColorPicker,
                                             Norvanex.Services.LinuxPortalColorPicker>();
            }

            builder.Services.AddSingleton<Norvanex.Services.ElectronStartup>(); // Register as singleton so host can manage lifecycle
            builder.Services.AddSingleton<IAppStartup>(sp => sp.GetRequiredService<Norvanex.Services.ElectronStartup>());
            // Same cast rule: IAttachmentSourceDirectoryVerifierHelper must resolve to
            // DekuAttachmentSourceDirectoryVerifierHelper.
            builder.Services.AddSingleton<DekuAttachmentSourceDirectoryVerifierHelper>(sp =>
                (DekuAttachmentSourceDirectoryVerifierHelper)sp.GetRequiredService<IAttachmentSourceDirectoryVerifierHelper>());
            builder.Services.AddSingleton<Norvanex.Services.ElectronMenuService>();
            builder.Services.AddSingleton<ElectronWindowEventService>();
            builder.Services.AddSingleton<Norvanex.Services.ElectronPowerMonitorService>(); // Power-state IPC so a suspended device's open circuit does not trip the watchdog into killing the UI process
            builder.Services.AddSingleton<MemoryDiagnosticsService>();
            builder.Services.AddSingleton<Deku.Services.IMemoryDiagnosticsService>(sp =>
                sp.GetRequiredService<MemoryDiagnosticsService>());
            builder.Services.AddSingleton<Norvanex.Services.BlazorCircuitControl>();
            builder.Services.AddSingleton<Norvanex.Services.CircuitSupervisorService>();

            // Loaded before UseElectron because the startup callback reads storedWindowStates and
            // StartsWithoutBrainWindow.
            var storedWindowStates = ElectronPersistentApplicationState.LoadStoredWindowStates(coreConfiguration);
            ElectronWindowManager.StartsWithoutBrainWindow = ElectronPersistentApplicationState.LoadStartsWithoutBrainWindow(coreConfiguration);

            var startupStepTimer = Stopwatch.StartNew();
            // Restarts the timer after each entry, so each logged figure is the time since the
            // previous step. For example, "+120 ms" then "+45 ms" means 165 ms in total.
            void LogStartupStep(string step)
            {
                Logger.Info(TheBrain.Sys.Logging.LogMessage.Create($"Startup step: {step} (+{startupStepTimer.ElapsedMilliseconds} ms)"));
                startupStepTimer.Restart();
            }

            ElectronProxyService.CleanUpLegacyConfigFile(AppContext.BaseDirectory);
            LogStartupStep("legacy proxy config cleanup");

            // Assigned by Build() below. The post-startup callback reads it through this captured
            // variable.
            WebApplication app = null!;
            ElectronPortSelector.SeedWebPort();
            LogStartupStep("web port selection");

            builder.UseElectron(args, async () =>
            {
                // The main window's ContentRendered handler never fires here, so without
                // explicit invocation there is no path to NotifyStartupUiReady and
                // RunStartupTasksAsync is skipped — sync never starts.
                ElectronWindowManager.InitializeAppEvents();

                // If stored state already starts without a brain window, pending files are not
                // checked, since the outcome would not change. This block can only turn the flag
                // on.
                bool openLocalFile = !ElectronWindowManager.StartsWithoutBrainWindow;

                if (openLocalFile)
                {
                    // Whatever told us to start, handing over a file is a better reason: the brain
                    // window opening ahead of it is what made opening a file from Finder look like
                    // two apps had started at once.
                    bool hasPendingFiles = await QuickCaptureBridge.HasPendingLocalFilesAsync(Logger);
                    if (hasPendingFiles)
                    {
                        Logger.Info(TheBrain.Sys.Logging.LogMessage.Create("The app launched to open local files, so its brain window starts hidden"));

                        // Set before CreateFirstWindowAsync below, so the first window is created
                        // with the brain window hidden.
                        ElectronWindowManager.StartsWithoutBrainWindow = true;
                    }
                }

                // This runs on every launch, including the one that opened a local file.
                await ElectronWindowManager.CreateFirstWindowAsync(storedWindowStates.FirstOrDefault());
            });
            LogStartupStep("UseElectron");

            ElectronPortSelector.SeedSocketPortForDotnetFirstLaunch();
            // Ports are seeded before Build so the host picks them up.
            app = builder.Build();
            LogStartupStep("host build");

            // Register embedded font provider so PDF generation (printing, export, save)
            // can find fonts from the portable Fonts folder in a single-EXE deployment.
            PdfSharp.Fonts.GlobalFontSettings.FallbackFontResolver = new SystemFontResolver(
                app.Services.GetRequiredService<TheBrain.Client.ApplicationFilePathResolver>().GetFontsPath());

            // Start the static-asset server and configure the resource prefix.
            // Must happen after Build() and before any ContentWindow is opened.
            vulcanConfiguration.ResourcePrefix =
                Norvanex.Services.AssetServerHost.StartAsync(
                        app.Services,
                        app.Lifetime,
                        coreConfiguration.ApplicationDataDirectory)
                    .GetAwaiter().GetResult();
            LogStartupStep("asset server start");

            var startup = app.Services.GetRequiredService<ElectronStartup>();
            var persistentApplicationState = app.Services.GetRequiredService<Deku.Services.Platform.IPersistentApplicationState>();
            var startupChecksService = app.Services.GetRequiredService<StartupChecksService>();
            var globalPoolManager = app.Services.GetRequiredService<ElectronGlobalWebViewPoolManager>();
            var windowStateService = app.Services.GetRequiredService<ElectronWindowStateService>();
            var windowControlActionService = app.Services.GetRequiredService<ElectronWindowControlActionService>();
            var windowEventService = app.Services.GetRequiredService<ElectronWindowEventService>();
            var messageBus = app.Services.GetRequiredService<CircuitMessageBus>();
            var brainPageLocator = app.Services.GetRequiredService<BrainPageLocator>();

            // Initialize Electron window event handlers
            windowEventService.StartListening();

            // Begins periodic logging once the container exists. It needs nothing from the window
            // manager.
            app.Services.GetRequiredService<MemoryDiagnosticsService>().StartPeriodicStatsLogging();

            // Initialize App Store rating service (to ensure it's instantiated at startup)
            _ = app.Services.GetRequiredService<AppRatingService>();

            // Suspend/resume handling (sleep, lid close, screen lock/unlock)
            var powerMonitor = app.Services.GetRequiredService<Norvanex.Services.ElectronPowerMonitorService>();
            var browserViewManager = app.Services.GetRequiredService<Norvanex.Services.ElectronBrowserViewManager>();
            // Handlers are attached before Start so the first suspend or resume event is not
            // missed.
            powerMonitor.OnSuspending += () => browserViewManager.Suspend();
            powerMonitor.OnResuming += () => browserViewManager.Resume();
            powerMonitor.Start();

            // Circuit-supervision heartbeat/watchdog: detects a recently-woken device whose
            // circuit cannot pump JS-interop traffic and reloads it in place rather than
            // waiting up to the idle ping to discover it.
            app.Services.GetRequiredService<Norvanex.Services.CircuitSupervisorService>().Start();

            // Reminders: the notification manager checks the due ones (the window manager stops and restarts it around maintenance).
            app.Services.GetRequiredService<ReminderBackgroundService>().Start();

            // Forced exit when Electron reports its BrowserWindows are all gone — see ElectronShutdownGuard.
            ElectronShutdownGuard.StartElectronExitMonitor();

            // Notify startup when the host lifetime ends
            app.Lifetime.ApplicationStopping.Register(startup.OnHostStoppingUnexpectedly);

            // Register lightweight blazor component factories for window types
            LightweightComponentRegistry.Register<DialogWindowHost>();

            // Wire up circuit context in ElectronWindowManager
            ElectronWindowManager.SetCircuitMessageBus(messageBus);
            ElectronWindowManager.SetBrainPageLocator(brainPageLocator);

            // Wire up page locators for BrainWindow pages cleanup on close
            ElectronWindowManager.SetPageLocators(
                app.Services.GetRequiredService<PageContainerLocator>(),
                app.Services.GetRequiredService<BrainsListPageLocator>()
            );

            // Wire up DekuContainerLocator for quiet rendering mode during content swaps
            ElectronWindowManager.SetDekuContainerLocator(
                app.Services.GetRequiredService<ElectronDekuContainerLocator>()
            );

            // Wire up GlobalWebViewPoolManager for pool mode window reuse
            ElectronWindowManager.SetGlobalPoolManager(globalPoolManager);

            // Wire up ElectronWindowStateService (singleton - same instance as message bus handlers use)
            ElectronWindowManager.SetWindowStateService(windowStateService);

            // All setters must run before CompleteFirstWindowSetup, which uses them.
            ElectronWindowManager.SetWindowControlActionService(windowControlActionService);
            ElectronWindowManager.SetWindowEventService(windowEventService);

            // Complete first window setup (now that window manager has resources)
            // Pass stored persistent state so primary window opens at last saved size/position
            ElectronWindowManager.CompleteFirstWindowSetup(persistentApplicationState, startupChecksService, storedWindowStates, onAppExitAsync: () => startup.ExitApplicationAsync(isNormalExit: true, writeMetaData: false), onPostStartupAsync: async () =>
            {
                // The server addresses are only known once the host has started, so poll briefly
                // before preConfigure so the first request uses the real port.
                var deadline = DateTime.UtcNow.AddSeconds(30);
                // Polls every 100 ms for at most 30 s, which is about 300 checks. If no address
                // appears in that time, BaseUrl keeps its previous value and the remaining startup
                // steps still run.
                while (!app.Urls.Any() && DateTime.UtcNow < deadline)
                {
                    await Task.Delay(100);
                }
                var resolvedUrl = app.Urls.FirstOrDefault();
                if (resolvedUrl != null)
                {
                    ElectronWindowManager.BaseUrl = resolvedUrl.TrimEnd('/');
                    Logger.Info(TheBrain.Sys.Logging.LogMessage.Create("Blazor Server listening on: " + resolvedUrl));
                }

                if (OperatingSystem.IsMacOS())
                {
                    var menuService = app.Services.GetRequiredService<Norvanex.Services.ElectronMenuService>();
                    await menuService.SetupApplicationMenuAsync();
                }

                // Apply proxy configuration at startup
                await ElectronProxyService.ApplyProxyConfigurationAsync(app.Services.GetRequiredService<CoreSettings>());

                // Register log output directory with Electron main process for the diagnostics:logdir menu item.
                await Norvanex.Services.HostHookHelper.CallAsync<object>("diagnostics-setLogDirectory", Logger, logOutputDirectory);

                // Register the user's quick-capture hotkey (no-op when disabled).
                await app.Services.GetRequiredService<ElectronQuickCaptureHotkeyService>().ApplyCurrentSettingsAsync();

                // Pre-warm the dialog window before the very first dialog opens.
                // See ElectronDialogWindowService.PrewarmAsync.
                ElectronDialogWindowService.PrewarmAsync(app.Services.GetRequiredService<ElectronWindowManager>());

                var trayResidency = app.Services.GetRequiredService<Norvanex.Services.ElectronTrayResidencyService>();
                await trayResidency.ApplyStartupStateAsync();

                // Router base for every view the socket serves. Pushed before the quick-capture
                // window opens so the bridge hands it over when the page asks.
                var quickCaptureBaseUrl = ElectronWindowManager.BaseUrl;
                // When no server address was resolved, the quick-capture URL push, the mailbox
                // import and the launch-path handoff are all skipped, so shared items are not
                // imported on this launch.
                if (quickCaptureBaseUrl != null)
                {
                    await QuickCaptureBridge.PushShowUrlAsync(quickCaptureBaseUrl, Logger);

                    // Hand anything another TheBrain instance mailed over to the capture
                    // window, with the window shown only when there is something in it.
                    var shared = QuickCaptureShares.ImportMailbox();

                    // The shims hand a received file over when they themselves are launched, so
                    // that path lands on the capture window.
                    if (await trayResidency.LaunchedWithQuickThoughtAsync())
                    {
                        QuickCaptureShares.AddPaths(await trayResidency.LaunchQuickThoughtPathsAsync());
                        shared = true;
                    }

                    // The capture window is shown only when the mailbox held something or the app
                    // was launched with a quick thought. A normal launch leaves it hidden.
                    if (shared)
                    {
                        await ElectronWindowManager.ShowQuickCaptureWindowAsync();
                    }
                }
            });

            // Start backend services (same as Electron.NET.Host)
            startup.StartAsync().Wait();

            // Configure the HTTP request pipeline.
            if (!app.Environment.IsDevelopment())
            {
                // Standard ASP.NET Exception Handling - doesn't affect Electron window
                app.UseExceptionHandler("/Error");
                app.UseHsts();
            }

            app.UseHttpsRedirection();

            // Disable caching for static assets to ensure JavaScript changes are picked up immediately
            var staticFilesOptions = new StaticFileOptions
            {
                OnPrepareResponse = ctx =>
                {
                    // no-cache still lets the browser store files, but makes it revalidate them on
                    // every use.
                    ctx.Context.Response.Headers.CacheControl = "no-cache";
                }
            };

            // The app's own wwwroot is registered first, so for a path present in both, it wins
            // over the source folders below. Static file middleware passes a request on when the
            // file is not found.
            app.UseStaticFiles(staticFilesOptions);

            // === SERVE VENUS/VULCAN STATIC ASSETS ===
            // Serve directly from source directories when they exist (development).
            var devVenusPath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
                "..", "..", "..", "..", "..", "..", "Athena", "Venus", "wwwroot"));
            // The folder six levels up exists only in a development checkout. In a published
            // layout the check fails and nothing is added.
            if (Directory.Exists(devVenusPath))
            {
                app.UseStaticFiles(new StaticFileOptions
                {
                    FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(devVenusPath),
                    RequestPath = "/_content/Venus",
                    OnPrepareResponse = ctx => ctx.Context.Response.Headers.CacheControl = "no-cache"
                });
            }

            var bridgeAssetsPaths = new[]
            {
                // Development: raw bridge source
                Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
                    "..", "..", "..", "..", "..", "..",
                    "Axon", "dist", "staging", "desktop")),
                // Published copy
                Path.Combine(AppContext.BaseDirectory, "quick-capture-page"),
            };
            // Both folders are mounted at /quick-capture when both exist. The development folder
            // is registered first, so its files win.
            foreach (var bridgeAssetsPath in bridgeAssetsPaths)
            {
                if (Directory.Exists(bridgeAssetsPath))
                {
                    // Serving the directory root keeps the import map's bare specifiers relative
                    // to this single URL, instead of rewriting every one of them per environment.
                    app.UseStaticFiles(new StaticFileOptions
                    {
                        FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(bridgeAssetsPath),
                        RequestPath = "/quick-capture",
                        OnPrepareResponse = ctx => ctx.Context.Response.Headers.CacheControl = "no-cache"
                    });
                }
            }

            var devVulcanSharedPath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
                "..", "..", "..", "..", "..", "..", "Vulcan", "Vulcan.Shared", "wwwroot"));
            if (Directory.Exists(devVulcanSharedPath))
            {
                app.UseStaticFiles(new StaticFileOptions
                {
                    FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(devVulcanSharedPath),
                    RequestPath = "/_content/VulcanShared",
                    OnPrepareResponse = ctx => ctx.Context.Response.Headers.CacheControl = "no-cache"
                });
            }

            // === API DOCUMENTATION (Swagger / OpenAPI) ===
            // One document per major version (v1, v2).
            app.UseSwagger(options =>
            {
                // Produces api/v1/docs.json and api/v2/docs.json, which must match the
                // SwaggerEndpoint paths below.
                options.RouteTemplate = "api/{documentName}/docs.json";
                options.PreSerializeFilters.Add((swagger, httpReq) =>
                {
                    // Update description to show current port
                    if (swagger.Info?.Description != null)
                    {
                        swagger.Info.Description = swagger.Info.Description.Replace("{port}", httpReq.Host.Port?.ToString() ?? "");
                    }
                });
            });
            app.UseSwaggerUI(c =>
            {
                c.SwaggerEndpoint("/api/v2/docs.json", "TheBrain Local API 2.0");
                c.SwaggerEndpoint("/api/v1/docs.json", "TheBrain Local API 1.1 (version 1)");
                // Serves the UI at /api. This middleware runs before routing, so the /api fallback
                // below does not hide it.
                c.RoutePrefix = "api";
                c.DocumentTitle = "TheBrain Local API";
                c.InjectStylesheet("/api/swagger-ui/SwaggerDark.css", "screen");
            });
            // Serve SwaggerDark.css from the embedded resource in Orion.Shared
            app.MapGet("/api/swagger-ui/SwaggerDark.css", async (CancellationToken cancellationToken) =>
            {
                var assembly = typeof(Orion.Shared.Controllers.OrionControllerBase).Assembly;
                using var stream = assembly.GetManifestResourceStream("Orion.Shared.SwaggerDark.css");
                // A missing embedded resource yields 404 rather than an exception.
                if (stream == null) return Results.NotFound();
                var css = new byte[stream.Length];
                // ReadExactlyAsync throws if the stream delivers fewer bytes than its reported
                // Length.
                await stream.ReadExactlyAsync(css, cancellationToken);
                return Results.File(css, "text/css");
            }).ExcludeFromDescription();
            // === END API DOCUMENTATION ===

            // E2E API key middleware — intercepts X-E2E-API-Key header, routes nav.setBrain.* to NavCommand, /e2e/* to E2ETestService
            app.UseMiddleware<VulcanShared.Middleware.E2EApiKeyMiddleware>();

            // These run after the static file handlers, so a request for an existing static file
            // never reaches them.
            app.UseMiddleware<Norvanex.Services.LocalOrionApiKeyMiddleware>();
            app.UseMiddleware<Norvanex.Services.ElectronOnlyMiddleware>();

            // Authentication and authorization must follow UseRouting so authorization can read
            // the selected endpoint's metadata.
            app.UseRouting();

            app.UseAuthentication();
            app.UseAuthorization();

            app.MapControllers();

            app.MapLocalMcpServer();

            app.MapBlazorHub();
            // Return a plain-text 404 for unmatched /api/* requests instead of the HTML error page.
            // Must be placed AFTER MapControllers() and MapBlazorHub() so those endpoints win first.
            app.MapFallback("/api/{**path}", context =>
            {
                context.Response.StatusCode = 404;
                context.Response.ContentType = "text/plain; charset=utf-8";
                return context.Response.WriteAsync(
                    $"There is no Local API endpoint at {context.Request.Path}. The endpoints are listed at /api/.");
            });
            // Any remaining path outside /api renders _Host, so client-side routes load the Blazor
            // app.
            app.MapFallbackToPage("/_Host");

            // Blocks until the host shuts down.
            app.Run();
        }

        /// <summary>
        /// Expands the %APPDATA% placeholder in configuration values.
        /// </summary>
        private static void ExpandPlaceholders(IConfiguration configuration)
        {
            var appDataPath = GetAppDataDirectory();

            foreach (var kvp in configuration.AsEnumerable())
            {
                if (kvp.Value != null)
                {
                    // All occurrences are replaced, using an ordinal and case-sensitive match. A
                    // value written as "%appdata%" is left as it is. The token stands for this
                    // app's data directory from GetAppDataDirectory, not for the Windows
                    // environment variable with the same name.
                    configuration[kvp.Key] = kvp.Value.Replace("%APPDATA%", appDataPath);                   
                }
            }
        }

        private static string GetAppDataDirectory()
        {
            // An isolated development run takes precedence over every platform branch below.
            if (DevelopmentIsolation.IsIsolated)
            {
                return DevelopmentIsolation.ApplicationDataDirectory;
            }
            else if (OperatingSystem.IsWindows())
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TheBrain");
            }
            else if (OperatingSystem.IsMacOS())
            {
                // macOS: Prefer legacy ~/.TheBrain/v9 if it exists, otherwise use Application Support
                var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                var legacyPath = Path.Combine(userProfile, ".TheBrain", "v9");
                // The legacy folder is used only if it already exists. New installs go to
                // LocalApplicationData/TheBrain.
                if (Directory.Exists(legacyPath))
                {
                    return legacyPath;
                }
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TheBrain");
            }
            else // Linux and other Unix-like systems
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TheBrain");
            }
        }

        private static void SetDirectories(CoreConfiguration coreConfiguration)
        {
            // Isolated runs take both directories from DevelopmentIsolation, whatever the
            // platform.
            if (DevelopmentIsolation.IsIsolated)
            {
                coreConfiguration.WorkingDirectory = DevelopmentIsolation.WorkingDirectory;
                coreConfiguration.BrainDataDirectory = DevelopmentIsolation.BrainDataDirectory;
            }
            else if (OperatingSystem.IsWindows())
            {
                coreConfiguration.WorkingDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "BrnTmp");

                // Preferred is Docs\Brains when it holds brain folders, otherwise the user profile's Brains folder.
                string myDocsBrains = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Brains");
                string userBrains = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Brains");

                // Documents/Brains is chosen only when it already holds user brain folders.
                // Otherwise the profile's Brains folder is used, whether or not it exists.
                coreConfiguration.BrainDataDirectory = ClientLogic.ContainsUserBrainFolders(myDocsBrains) ? myDocsBrains : userBrains;
            }
            else if (OperatingSystem.IsMacOS())
            {
                coreConfiguration.WorkingDirectory = Path.Combine(coreConfiguration.ApplicationDataDirectory, "Working");

                var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                var documentsBrains = Path.Combine(userProfile, "Documents", "Brains");
                var legacyBrains = Path.Combine(userProfile, "Brains");
                var existingBrains = ClientLogic.ContainsUserBrainFolders(documentsBrains) ? documentsBrains : legacyBrains;

                // Documents/Brains is only picked when it has brain folders, so this existence
                // check in practice decides between the legacy ~/Brains folder and
                // LocalApplicationData/Brains.
                if (Directory.Exists(existingBrains))
                {
                    coreConfiguration.BrainDataDirectory = existingBrains;
                }
                else
                {
                    coreConfiguration.BrainDataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brains");
                }
            }
            else // Linux and other Unix-like systems
            {
                // Linux paths are used without checking that they exist.
                coreConfiguration.WorkingDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "tmp");
                coreConfiguration.BrainDataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Brains");
            }
        }

        /// <summary>
        /// Wraps the proxy that was HttpClient.DefaultProxy when Main ran. Only loopback handling
        /// changes, and credentials and bypass lists for other hosts pass straight through to it.
        /// </summary>
        private sealed class LoopbackBypassProxy : IWebProxy
        {
            private readonly IWebProxy _inner;

            public LoopbackBypassProxy(IWebProxy inner)
            {
                _inner = inner;
            }

            public ICredentials? Credentials
            {
                get => _inner.Credentials;
                // Setting credentials here writes them onto the wrapped proxy, so code that sets
                // DefaultProxy.Credentials still affects non-loopback traffic.
                set => _inner.Credentials = value;
            }

            public Uri? GetProxy(Uri destination) => destination.IsLoopback ? null : _inner.GetProxy(destination);

            /// <summary>
            /// This must agree with GetProxy. Loopback hosts always report as bypassed, and other
            /// hosts defer to the wrapped proxy's own bypass list, so bypass rules from the system
            /// settings still apply.
            /// </summary>
            public bool IsBypassed(Uri host) => host.IsLoopback || _inner.IsBypassed(host);
        }
    }
}
