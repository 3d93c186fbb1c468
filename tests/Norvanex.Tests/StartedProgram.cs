using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Bunit;
using ElectronNET;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Norvanex.Services;
using Xunit;

namespace Norvanex.Tests;

/// <summary>
/// The program as the README starts it: Program.Main on its own thread, in a scratch HOME, on the free port its
/// port selector takes, with the E2E API key set from the command line. One run serves every test of the process.
/// </summary>
public sealed class StartedProgram : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object?>>
{
    /// <summary>
    /// Passed to Program.Main on its command line and sent in the E2E header by Request.
    /// </summary>
    public const string E2EKey = "e2e-test-key";
    /// <summary>
    /// Lazy keeps it to one start per process even when tests ask at the same time.
    /// </summary>
    private static readonly Lazy<StartedProgram> Instance = new(() => new StartedProgram());
    /// <summary>
    /// Continuations run off the thread that sets the result, which is the host's diagnostic
    /// callback or the startup task.
    /// </summary>
    private readonly TaskCompletionSource<IHost> _host = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly IDisposable _subscription;

    /// <summary>
    /// Unique per test process, so parallel runs never share a data folder.
    /// </summary>
    public static string Home { get; } = Path.Combine(Path.GetTempPath(), "norvanex-program-" + Guid.NewGuid());
    public IServiceProvider Services { get; private set; } = null!;
    /// <summary>What Program registered: a window's circuit makes its own scoped services from these.</summary>
    public IServiceCollection Registrations { get; private set; } = null!;
    public HttpClient Http { get; private set; } = null!;
    public LocalOrionClientSettings Keys => (LocalOrionClientSettings)Services.GetRequiredService<Orion.Shared.Middleware.IOrionClientSettings>();
    public string LocalUserKey => Keys.GetApiKey(TheBrain.Client.Model.Account.LOCAL_USER_ID);

    /// <summary>The test process's HOME from its first line on: what is read from it once (the development data folder) is in scratch.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void UseScratchHome() => Environment.SetEnvironmentVariable("HOME", Directory.CreateDirectory(Home).FullName);

    /// <summary>The running program, started by the first test that asks for it.</summary>
    public static async Task<StartedProgram> StartAsync()
    {
        var program = Instance.Value;
        await program._ready.Task.WaitAsync(TimeSpan.FromSeconds(60));
        return program;
    }

    private StartedProgram()
    {
        Environment.SetEnvironmentVariable("HOME", Directory.CreateDirectory(Home).FullName);
        // Razor pages and the asset server's controllers are found in the application's assembly: Norvanex, not the test host.
        Environment.SetEnvironmentVariable("DOTNET_APPLICATIONNAME", typeof(Program).Assembly.GetName().Name);
        Environment.SetEnvironmentVariable("ASPNETCORE_ENVIRONMENT", "Development"); // as src/Properties/launchSettings.json
        // Subscribed before Main starts, so the HostBuilding and HostBuilt events are not missed.
        _subscription = DiagnosticListener.AllListeners.Subscribe(this);
        // A background thread, because Main blocks for the program's whole life and must not keep
        // the test process alive.
        new Thread(() => Program.Main(["--E2EApiKey=" + E2EKey])) { IsBackground = true, Name = "Program.Main" }.Start();
        _ = WaitUntilServingAsync();
    }

    private async Task WaitUntilServingAsync()
    {
        try
        {
            var host = await _host.Task.WaitAsync(TimeSpan.FromSeconds(60));
            Services = host.Services;
            var lifetime = Services.GetRequiredService<IHostApplicationLifetime>();
            var started = new TaskCompletionSource();
            // A callback registered after the application has already started runs at once, so
            // this wait cannot miss the event.
            lifetime.ApplicationStarted.Register(started.SetResult);
            await started.Task;
            // Started once the Electron ready callback has made the first window and it loads its page.
            while (!ElectronNET.API.Electron.WindowManager.BrowserWindows.Any(w => w.Url != null))
                await Task.Delay(50);
            // The port is the one the program chose at start, read only after the first window has
            // loaded.
            Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{ElectronNetRuntime.AspNetWebPort}") };
            // StartAsync waits on _ready, so no test runs before the agreement is accepted and the
            // startup checks have completed.
            await AcceptTheLicenceAgreementAsync();
            _ready.SetResult();
        }
        catch (Exception ex) { _ready.TrySetException(ex); }
    }

    /// <summary>
    /// The first start asks for the licence agreement in the first window's tab, in the spare dialog window: a user's click
    /// on Accept there lets the start go on. The window's page and its tab's view stay open, as the Electron host keeps them.
    /// </summary>
    private async Task AcceptTheLicenceAgreementAsync()
    {
        var windows = ElectronNET.API.Electron.WindowManager;
        var first = await UntilAsync(() => windows.BrowserWindows.FirstOrDefault(w => w.Url == ElectronWindowManager.BaseUrl));
        // This window is never disposed: the first window's page stays open, as it does in the
        // Electron host.
        new ProgramWindow(this).Show($"/?windowId={first.Id}");
        using var spare = new ProgramWindow(this);
        // The last open dialog-host window is the spare one the agreement is shown in.
        var dialog = spare.Show(PathOf((await UntilAsync(() => windows.BrowserWindows.LastOrDefault(w => !w.IsClosed && w.Url?.Contains("DialogWindowHost") == true))).Url));
        // The pooled view that belongs to the first window's tab.
        new ProgramWindow(this).Show(PathOf((await UntilAsync(() => ElectronNET.API.Electron.HostHook.Views.Values.FirstOrDefault(v => v.Pooled && v.WindowId == first.Id))).Url));
        dialog.WaitForElement(".eula button", TimeSpan.FromSeconds(30)).Click(); // Accept
        // The first window is returned only as a non-null signal that the checks have completed.
        await UntilAsync(() => Services.GetRequiredService<Deku.Services.StartupChecksService>().HasCompleted ? first : null);
    }

    private static string PathOf(string? url) => new Uri(url!).PathAndQuery;

    private static async Task<T> UntilAsync<T>(Func<T?> find) where T : class
    {
        // Polls every 50 ms for up to 30 s, that is 600 tries, then throws.
        for (var waited = 0; waited < 30_000; waited += 50)
        {
            if (find() is { } found) return found;
            await Task.Delay(50);
        }
        throw new TimeoutException();
    }

    /// <summary>A page request as an Electron window sends it (pages answer only Electron).</summary>
    public static HttpRequestMessage FromElectron(string url)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.UserAgent.ParseAdd("Mozilla/5.0 Electron/38.0.0");
        return request;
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
        // An empty body gives a default element; Clone makes the element independent of the parsed
        // document.
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
    }

    void IObserver<DiagnosticListener>.OnNext(DiagnosticListener listener)
    {
        // Only the hosting listener raises HostBuilding and HostBuilt.
        if (listener.Name == "Microsoft.Extensions.Hosting")
            listener.Subscribe(this);
    }

    void IObserver<KeyValuePair<string, object?>>.OnNext(KeyValuePair<string, object?> value)
    {
        if (value.Key == "HostBuilding" && value.Value is IHostBuilder builder)
            builder.ConfigureServices(services => Registrations ??= services);
        if (value.Key == "HostBuilt" && value.Value is IHost host)
            _host.TrySetResult(host);
    }

    void IObserver<DiagnosticListener>.OnCompleted() { }
    void IObserver<DiagnosticListener>.OnError(Exception error) { }
    void IObserver<KeyValuePair<string, object?>>.OnCompleted() { }
    void IObserver<KeyValuePair<string, object?>>.OnError(Exception error) { }
}

/// <summary>
/// A window of the started program as its browser shows it: the program's singletons, and the window's own
/// circuit services (scoped and transient) made from Program's registrations, with bUnit's renderer and JS.
/// </summary>
public class ProgramWindow : Bunit.BunitContext
{
    public StartedProgram Program { get; }

    public ProgramWindow(StartedProgram program)
    {
        Program = program;
        // Loose mode lets JS calls nobody set up return defaults instead of failing the render.
        JSInterop.Mode = Bunit.JSRuntimeMode.Loose;
        // bUnit's own registrations win: the program's registrations of the same types are not
        // added.
        var own = Services.Select(d => d.ServiceType).ToHashSet();
        // The program's singletons go in as its instances, which the window's container does not own or dispose.
        foreach (var type in program.Registrations.Where(d => !own.Contains(d.ServiceType)).GroupBy(d => d.ServiceType))
        {
            // Plain singletons share the running program's instances; keyed, open-generic or
            // non-singleton groups are copied as registrations, so the window builds its own.
            if (type.All(d => d.Lifetime == ServiceLifetime.Singleton && !d.IsKeyedService) && !type.Key.IsGenericTypeDefinition)
                foreach (var instance in program.Services.GetServices(type.Key))
                    Services.AddSingleton(type.Key, instance!);
            else
                foreach (var d in type)
                    Services.Add(d);
        }
    }

    public static async Task<ProgramWindow> OpenAsync() => new(await StartedProgram.StartAsync());

    /// <summary>The app's router at <paramref name="route"/>.</summary>
    public Bunit.IRenderedComponent<App> Show(string route)
    {
        // Navigation comes before the render, so the router shows this route at once.
        Services.GetRequiredService<Microsoft.AspNetCore.Components.NavigationManager>().NavigateTo(route);
        return Render<App>();
    }
}
