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

/// <summary>The backend's start and exit (jobs 4 and 5), with the services joined as Program registers them.</summary>
public class StartupTests : IDisposable
{
    private static ServiceProvider Backend(string dataDirectory)
    {
        var services = new ServiceCollection();
        var config = new CoreConfiguration { ApplicationDataDirectory = dataDirectory };
        services.AddSingleton(config);
        services.AddSingleton(new BackendPlatformInfo());
        services.AddSingleton<DesktopSettings>();
        services.AddSingleton<DekuStateManager>();
        services.AddSingleton<DekuStartup>();
        services.AddSingleton<KillSwitchClientService>();
        services.AddSingleton<ChannelAccessClientService>();
        services.AddSingleton<IPersistentApplicationState>(sp => null!);
        services.AddSingleton<ElectronStartup>();
        services.AddSingleton<IAppStartup>(sp => sp.GetRequiredService<ElectronStartup>());
        return services.BuildServiceProvider();
    }

    static StartupTests()
    {
        // The exit sequence's 10 s watchdog would end the test host: count the force exit as started.
        typeof(ElectronShutdownGuard).GetField("_forceExitStarted", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, 1);
    }

    /// <summary>Leaves the process-wide quit state as it found it, for the tests after these.</summary>
    public void Dispose()
    {
        foreach (var name in new[] { "_isAppQuitting", "_isElectronUnavailable" })
            typeof(ElectronShutdownGuard).GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        foreach (var name in new[] { "QuitRequested", "RelaunchRequested" })
            Electron.App.GetType().GetProperty(name)!.SetValue(Electron.App, false);
        Electron.App.GetType().GetProperty("ExitCode")!.SetValue(Electron.App, null);
    }

    [Fact]
    public async Task BackendStartsRefusesASecondInstanceExitsAndTheSecondThenRelaunches()
    {
        var data = Path.Combine(Path.GetTempPath(), "norvanex-start-" + Guid.NewGuid());
        using var first = Backend(data);
        var startup = first.GetRequiredService<ElectronStartup>();
        Assert.True(await startup.StartAsync());
        Assert.True(startup.IsStartedSuccessfully && startup.IsStartupFinished && !startup.NeedsHelpToStart);

        using var secondBackend = Backend(data);
        var second = secondBackend.GetRequiredService<ElectronStartup>();
        var finished = new TaskCompletionSource();
        second.OnStartupFinished += (_, _) => finished.TrySetResult();
        Assert.False(await second.StartAsync());
        await finished.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(second.AnotherInstanceIsRunning && second.NeedsHelpToStart && !second.IsStartedSuccessfully);
        Assert.False(await second.StartAsync()); // still blocked

        Assert.True(await startup.ExitApplicationAsync(true, true));
        Assert.False(File.Exists(Path.Combine(data, "System", "running")));
        Assert.True(await second.StartAsync()); // nothing blocks any longer: relaunch
        Assert.True(Electron.App.RelaunchRequested);
    }

    [Fact]
    public async Task AHostStoppingWithoutAnExitRunsTheExitSequenceAndClosesElectron()
    {
        var data = Path.Combine(Path.GetTempPath(), "norvanex-stop-" + Guid.NewGuid());
        using var backend = Backend(data);
        var startup = backend.GetRequiredService<ElectronStartup>();
        Assert.True(await startup.StartAsync());

        startup.OnHostStoppingUnexpectedly();

        Assert.True(ElectronShutdownGuard.IsAppQuitting && ElectronShutdownGuard.IsElectronUnavailable);
        Assert.Equal(0, Electron.App.ExitCode);
        Assert.True(File.Exists(Path.Combine(data, "System", "running"))); // not a normal exit: the next start sees it
        Assert.True(new DekuStartup(new CoreConfiguration { ApplicationDataDirectory = data }, new BackendPlatformInfo()).ApplicationWasRunning);
    }
}
