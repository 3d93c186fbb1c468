using Bunit;
using System.Reflection;
using Deku.Services;
using Deku.Services.Platform;
using ElectronNET.API;
using Microsoft.Extensions.DependencyInjection;
using Norvanex.Services;
using TheBrain.Client.KillSwitch;
using TheBrain.Client.UpdateChannels;
using TheBrain.Core;
using Xunit;

namespace Norvanex.Tests;

/// <summary>The backend's exit and stop on backends of their own, joined as Program registers them,
/// as a test must not stop the shared program (its start: StartupRuleTests).</summary>
public class StartupTests : IDisposable
{
    /// <summary>
    /// Only the registrations that start and exit need; persistent state is registered as null.
    /// </summary>
    private static ServiceProvider Backend(string dataDirectory)
    {
        var services = new ServiceCollection();
        var config = new CoreConfiguration { ApplicationDataDirectory = dataDirectory };
        services.AddSingleton(config);
        services.AddSingleton(new BackendPlatformInfo());
        services.AddSingleton<DesktopSettings>();
        services.AddSingleton<DekuStateManager>();
        services.AddSingleton<StartupChecksService>();
        services.AddSingleton<DekuStartup>();
        services.AddSingleton<KillSwitchClientService>();
        services.AddSingleton<ChannelAccessClientService>();
        services.AddSingleton<ChannelSignInGate>();
        services.AddSingleton<IPersistentApplicationState>(sp => null!);
        services.AddSingleton<ElectronStartup>();
        services.AddSingleton<IAppStartup>(sp => sp.GetRequiredService<ElectronStartup>());
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Electron.App's non-public Lifetime, read and set through reflection.
    /// </summary>
    private static readonly PropertyInfo AppLifetime = typeof(ElectronNET.API.App).GetProperty("Lifetime", BindingFlags.NonPublic | BindingFlags.Instance)!;
    /// <summary>
    /// Field initializers run before the constructor body, so this captures the program's lifetime
    /// before it is cleared; xUnit builds a new instance for each test.
    /// </summary>
    private readonly object? _programLifetime = AppLifetime.GetValue(Electron.App);

    static StartupTests()
    {
        // The exit sequence's 10 s watchdog would end the test host: count the force exit as started.
        typeof(ElectronShutdownGuard).GetField("_forceExitStarted", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, 1);
    }

    /// <summary>The quit and exit of these backends must not reach the shared program: while they run, the Electron
    /// stand-in's app counts as quitting already (no will-quit to the program) and its exit stops no host.</summary>
    public StartupTests()
    {
        // With no lifetime, an exit from these backends stops no host.
        AppLifetime.SetValue(Electron.App, null);
        // Already quitting, so no will-quit reaches the shared program.
        Electron.App.GetType().GetProperty("QuitRequested")!.SetValue(Electron.App, true);
    }

    /// <summary>Leaves the process-wide quit state as it found it, for the tests after these.</summary>
    public void Dispose()
    {
        // Clears the static quit flags that these tests' exits set.
        foreach (var name in new[] { "_isAppQuitting", "_isElectronUnavailable" })
            typeof(ElectronShutdownGuard).GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        foreach (var name in new[] { "QuitRequested", "RelaunchRequested" })
            Electron.App.GetType().GetProperty(name)!.SetValue(Electron.App, false);
        Electron.App.GetType().GetProperty("ExitCode")!.SetValue(Electron.App, null);
        // Gives the shared program its lifetime back.
        AppLifetime.SetValue(Electron.App, _programLifetime);
    }

    [Fact]
    public async Task AnExitReleasesTheDataAndARefusedSecondBackendThenRelaunches()
    {
        var data = Path.Combine(Path.GetTempPath(), "norvanex-start-" + Guid.NewGuid());
        using var first = Backend(data);
        var startup = first.GetRequiredService<ElectronStartup>();
        Assert.True(await startup.StartAsync());
        using var secondBackend = Backend(data);
        var second = secondBackend.GetRequiredService<ElectronStartup>();
        // The first backend still holds the data folder, so the second is refused.
        Assert.False(await second.StartAsync());

        Assert.True(await startup.ExitApplicationAsync(true, true));
        // A normal exit removes the running marker.
        Assert.False(File.Exists(Path.Combine(data, "System", "running")));
        Assert.True(await second.StartAsync()); // nothing blocks any longer: relaunch
        Assert.True(Electron.App.RelaunchRequested);
    }

    [Fact]
    public async Task AnUpdatedAgreementIsToldAndAskedAgainAndDecliningItKeepsTheStartFromGoingOn()
    {
        var settings = new DesktopSettings(Path.Combine(Path.GetTempPath(), "norvanex-eula-" + Guid.NewGuid(), "desktop-settings.json"))
            { EulaAcceptedVersion = VulcanShared.Model.EulaVersions.Current - 1 };
        var (told, completed) = (false, false);
        var checks = new StartupChecksService(settings) { ShowEulaUpdatedNotification = () => told = true, ShowEulaDialogAsync = () => Task.FromResult(false) };
        checks.ChecksCompleted += (_, _) => completed = true;

        await checks.PerformStartupChecksAsync(); // declined: the app quits
        Assert.True(told);
        Assert.False(completed || checks.HasCompleted);
        // A declined agreement is not stored.
        Assert.Equal(VulcanShared.Model.EulaVersions.Current - 1, settings.EulaAcceptedVersion);

        checks.ShowEulaDialogAsync = () => Task.FromResult(true);
        await checks.PerformStartupChecksAsync();
        Assert.True(completed);
        Assert.Equal(VulcanShared.Model.EulaVersions.Current, settings.EulaAcceptedVersion);
    }

    [Fact]
    public async Task ABlockedStartShowsTheRulesMessageAndItsRetryRelaunchesOnceTheRuleIsGone()
    {
        var data = Path.Combine(Path.GetTempPath(), "norvanex-blocked-" + Guid.NewGuid());
        var rules = Directory.CreateDirectory(Path.Combine(data, "System")).FullName + "/kill-switch.json";
        // A rule with only a message and no version bounds blocks whatever version runs.
        File.WriteAllText(rules, "[{ \"Message\": \"This version is retired.\" }]");
        using var backend = Backend(data);
        var startup = backend.GetRequiredService<ElectronStartup>();
        Assert.False(await startup.StartAsync());
        using var page = new BunitContext();
        page.Services.AddSingleton(startup);
        var control = page.Render<VulcanShared.Controls.NotStartedControl>();
        Assert.Equal("This version is retired.", control.Find(".reason").TextContent);

        control.Find("button.retry").Click();
        Assert.False(Electron.App.RelaunchRequested); // the cached rule still blocks
        File.Delete(rules);
        control.Find("button.retry").Click();
        // The relaunch after this retry is awaited rather than checked at once.
        control.WaitForAssertion(() => Assert.True(Electron.App.RelaunchRequested));
    }

    [Fact]
    public async Task AHostStoppingWithoutAnExitRunsTheExitSequenceAndClosesElectron()
    {
        var data = Path.Combine(Path.GetTempPath(), "norvanex-stop-" + Guid.NewGuid());
        using var backend = Backend(data);
        var startup = backend.GetRequiredService<ElectronStartup>();
        Assert.True(await startup.StartAsync());

        // The host stops without any call to the exit.
        startup.OnHostStoppingUnexpectedly();

        Assert.True(ElectronShutdownGuard.IsAppQuitting && ElectronShutdownGuard.IsElectronUnavailable);
        Assert.Equal(0, Electron.App.ExitCode);
        // A second DekuStartup reading the folder then reports that the application was running.
        Assert.True(File.Exists(Path.Combine(data, "System", "running"))); // not a normal exit: the next start sees it
        Assert.True(new DekuStartup(new CoreConfiguration { ApplicationDataDirectory = data }, new BackendPlatformInfo()).ApplicationWasRunning);
    }
}
