using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using ElectronNET.API;
using Microsoft.AspNetCore.Components.Server.Circuits;
using Microsoft.Extensions.DependencyInjection;
using Norvanex.Services;
using TheBrain.Client;
using VulcanShared.Services;
using VulcanShared.Services.CircuitSupervision;
using Xunit;

namespace Norvanex.Tests;

/// <summary>Collects log lines in memory, across reconfigurations of NLog.</summary>
internal static class LogCapture
{
    private static readonly NLog.Targets.MemoryTarget Target = new("backend-tests") { Layout = "${logger} ${message}" };

    static LogCapture()
    {
        TheBrain.Sys.Logging.LogManager.GetLogger("Norvanex.Tests");
        NLog.LogManager.ConfigurationChanged += (_, e) => Attach(e.ActivatedConfiguration);
        Attach(NLog.LogManager.Configuration);
    }

    private static void Attach(NLog.Config.LoggingConfiguration? config)
    {
        if (config == null || config.FindTargetByName("backend-tests") != null) return;
        config.AddRuleForAllLevels(Target);
        NLog.LogManager.ReconfigExistingLoggers();
    }

    public static void Begin() { } // runs the static constructor, which attaches the target

    public static async Task<bool> WaitForAsync(string text, int timeoutMs = 5000)
    {
        for (var waited = 0; waited < timeoutMs; waited += 50)
        {
            lock (Target) { if (Target.Logs.ToArray().Any(l => l.Contains(text))) return true; }
            await Task.Delay(50);
        }
        return false;
    }
}

public class BackendTests
{
    private static readonly DateTime T0 = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public async Task MemoryStatsAreLoggedPeriodicallyAndACaptureReportsItCouldNotRun()
    {
        using var service = new MemoryDiagnosticsService();
        LogCapture.Begin();
        service.StartPeriodicStatsLogging();
        var timer = (Timer)typeof(MemoryDiagnosticsService).GetField("_statsTimer", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(service)!;
        timer.Change(0, Timeout.Infinite); // the 10 minute period, brought forward
        Assert.True(await LogCapture.WaitForAsync("Memory stats (periodic): working set"));

        Assert.Null(await service.CaptureGCDumpAsync(Path.Combine(Path.GetTempPath(), "gcdump-" + Guid.NewGuid())));
        Assert.True(await LogCapture.WaitForAsync("GCDump capture failed"));
        Assert.False(service.IsCapturing);
    }

    [Fact]
    public void AToolbarOverlayRaisedInATabCircuitReachesTheWindowPageAndItsClickComesBack()
    {
        // As Program registers them: one bus, and per circuit a context, a tab state and the overlay service.
        var services = new ServiceCollection();
        services.AddSingleton<CircuitMessageBus>();
        services.AddScoped<ElectronCircuitContext>();
        services.AddScoped<ICircuitContext>(sp => sp.GetRequiredService<ElectronCircuitContext>());
        services.AddScoped(_ => new TabState(Guid.NewGuid(), Guid.Empty, null));
        services.AddScoped<CrossCircuitOverlayService>();
        services.AddScoped<ICrossCircuitOverlayService>(sp => sp.GetRequiredService<CrossCircuitOverlayService>());
        services.AddScoped<CircuitHandler>(sp => sp.GetRequiredService<CrossCircuitOverlayService>());
        using var provider = services.BuildServiceProvider();
        var bus = provider.GetRequiredService<CircuitMessageBus>();
        var toolbarSaw = new List<string>();
        bus.OnMessage += (_, m) => { if (m.Source == CircuitMessageSource.WebPage && m.WindowId == 4) toolbarSaw.Add($"{m.MessageType} {m.Payload}"); };

        using var tab = provider.CreateScope();
        tab.ServiceProvider.GetRequiredService<ElectronCircuitContext>().Initialize(ElectronCircuitType.PoolView, 4, 1);
        tab.ServiceProvider.GetRequiredService<TabState>().SetIsActiveTabFunc(() => true);
        var overlays = tab.ServiceProvider.GetRequiredService<ICrossCircuitOverlayService>();
        var clicked = new List<string>();
        overlays.OnToolbarOverlayClicked += (_, id) => clicked.Add(id);

        overlays.NotifyOverlayShowing("dialog-1", isDismissible: true);
        bus.Publish("toolbar-overlay-clicked", "dialog-1", 4, CircuitMessageSource.WindowPage);
        bus.Publish("toolbar-overlay-clicked", "dialog-9", 5, CircuitMessageSource.WindowPage);
        overlays.NotifyOverlayHiding("dialog-1");

        Assert.Equal(new[] { "overlay-showing dialog-1|1", "overlay-hiding dialog-1" }, toolbarSaw);
        Assert.Equal(new[] { "dialog-1" }, clicked);
    }

    private sealed class KeyLocalizer : TheBrain.Sys.ILocalizer
    {
        public string this[string id] => id;
    }

    [Fact]
    public async Task SleepPausesWebEmbedPollingAndWakingResumesIt()
    {
        // As Program joins them: the power monitor's suspend and resume drive the browser view manager.
        using var windowEvents = new ElectronWindowEventService();
        windowEvents.StartListening();
        using var power = new ElectronPowerMonitorService(windowEvents);
        using var views = new ElectronBrowserViewManager(new KeyLocalizer());
        power.OnSuspending += () => views.Suspend();
        power.OnResuming += () => views.Resume();
        power.Start();
        var polls = 0;
        HostHook.Handle("webembed-createBrowserView", _ => new { success = true });
        HostHook.Handle("webembed-pollNavigationEvents", _ => { Interlocked.Increment(ref polls); return new { success = true }; });
        try
        {
            await views.CreateBrowserViewAsync("https://example.org", 1);
            await Task.Delay(700);
            Assert.True(polls > 0);

            Electron.PowerMonitor.Emit("suspend");
            await Task.Delay(600); // a poll under way ends
            var asleep = polls;
            await Task.Delay(1500);
            Assert.Equal(asleep, polls);

            Electron.PowerMonitor.Emit("resume");
            await Task.Delay(3200);
            Assert.True(polls > asleep);
        }
        finally
        {
            HostHook.Handle("webembed-createBrowserView", null);
            HostHook.Handle("webembed-pollNavigationEvents", null);
        }
    }

    /// <summary>A Blazor circuit with the given id, as the framework's own types make it (no live connection).</summary>
    internal static Circuit MakeCircuit(string id)
    {
        var assembly = typeof(Circuit).Assembly;
        var hostType = assembly.GetType("Microsoft.AspNetCore.Components.Server.Circuits.CircuitHost")!;
        var idType = assembly.GetType("Microsoft.AspNetCore.Components.Server.Circuits.CircuitId")!;
        var all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        var host = RuntimeHelpers.GetUninitializedObject(hostType);
        hostType.GetField("<CircuitId>k__BackingField", all)!.SetValue(host, Activator.CreateInstance(idType, all, null, new object[] { "secret-" + id, id }, null));
        return (Circuit)Activator.CreateInstance(typeof(Circuit), all, null, new[] { host }, null)!;
    }

    [Fact]
    public async Task EvictionWaitsOutSuspendGivesAResumeGraceThenTerminatesTheStillDisconnected()
    {
        LogCapture.Begin();
        var builder = Microsoft.AspNetCore.Builder.WebApplication.CreateBuilder();
        builder.Services.AddServerSideBlazor();
        await using var app = builder.Build();
        var provider = app.Services;
        using var windowEvents = new ElectronWindowEventService();
        windowEvents.StartListening();
        using var power = new ElectronPowerMonitorService(windowEvents);
        power.Start();
        using var eviction = new CircuitEvictionService(provider, power);
        eviction.Start();
        var tracked = (IDictionary)typeof(CircuitEvictionService).GetField("circuits", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(eviction)!;
        DateTime? Deadline(string id) => (DateTime?)tracked[id]!.GetType().GetField("DisconnectDeadlineUtc")!.GetValue(tracked[id]);
        void Expire(string id) => tracked[id]!.GetType().GetField("DisconnectDeadlineUtc")!.SetValue(tracked[id], DateTime.UtcNow.AddSeconds(-1));
        void Sweep() => typeof(CircuitEvictionService).GetMethod("Sweep", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(eviction, null);

        foreach (var id in new[] { "away", "back" })
        {
            var circuit = MakeCircuit(id);
            eviction.OnCircuitOpened(circuit, "http://127.0.0.1/window");
            eviction.OnConnectionDown(circuit, "http://127.0.0.1/window");
        }
        eviction.OnConnectionUp(MakeCircuit("back"));
        Assert.InRange(Deadline("away")!.Value, DateTime.UtcNow.AddMinutes(9.9), DateTime.UtcNow.AddMinutes(10));
        Assert.Null(Deadline("back"));

        Electron.PowerMonitor.Emit("suspend");
        Assert.True(power.IsSuspended);
        Expire("away");
        Sweep();
        Assert.True(tracked.Contains("away"));

        Electron.PowerMonitor.Emit("resume");
        Assert.False(power.IsSuspended);
        Assert.InRange(Deadline("away")!.Value, DateTime.UtcNow.AddMinutes(4.9), DateTime.UtcNow.AddMinutes(5));
        Expire("away");
        Sweep();
        Assert.False(tracked.Contains("away"));
        Assert.True(tracked.Contains("back"));
        Assert.True(await LogCapture.WaitForAsync("Terminating circuit disconnected past grace: id=away"));
    }

    [Fact]
    public void SupervisorHoldsOffOverSleepAndRecoversAfterResumeGrace()
    {
        var core = CoreWithDownCircuit(SupervisedCircuitKind.MainWindow);
        var resumed = T0.AddHours(8); // the deadline passed while the machine slept
        core.OnResume(resumed);
        Assert.Empty(core.Sweep(resumed));
        Assert.Equal(SupervisorActionType.ReloadWindow, Assert.Single(core.Sweep(resumed + CircuitSupervisorCore.Grace)).Type);
    }

    private static CircuitSupervisorCore CoreWithDownCircuit(SupervisedCircuitKind kind, bool slotOnScreen = true)
    {
        var core = new CircuitSupervisorCore();
        core.OnCircuitOpened("c1", "http://127.0.0.1/window", kind, 3, 7, T0);
        core.OnConnectionUp("c1", T0);
        core.OnConnectionDown("c1", "http://127.0.0.1/window", T0, slotOnScreen);
        return core;
    }

    [Fact]
    public void SupervisorRecoversADownCircuitAfterGraceThenTerminatesItOutOfStrikes()
    {
        var core = CoreWithDownCircuit(SupervisedCircuitKind.MainWindow);
        Assert.Empty(core.Sweep(T0.AddSeconds(59)));
        var t = T0.AddSeconds(60);
        for (var strike = 1; strike <= CircuitSupervisorCore.MaxStrikes; strike++, t += CircuitSupervisorCore.RecoveryTimeout)
        {
            Assert.Equal(SupervisorActionType.ReloadWindow, Assert.Single(core.Sweep(t)).Type);
        }
        Assert.Equal(SupervisorActionType.TerminateCircuit, Assert.Single(core.Sweep(t)).Type);
        Assert.Equal(0, core.DisconnectedCount);
    }

    [Fact]
    public void SupervisorReconnectClearsStrikesAndLightweightWithoutReloadIsTerminated()
    {
        var core = CoreWithDownCircuit(SupervisedCircuitKind.PoolView);
        Assert.Equal(SupervisorActionType.ReloadViewSmart, Assert.Single(core.Sweep(T0.AddSeconds(60))).Type);
        core.OnConnectionUp("c1", T0.AddSeconds(70));
        Assert.Empty(core.Sweep(T0.AddMinutes(10)));

        var lightweight = CoreWithDownCircuit(SupervisedCircuitKind.Lightweight);
        Assert.Equal(SupervisorActionType.TerminateCircuit, Assert.Single(lightweight.Sweep(T0.AddSeconds(60))).Type);
        var dialog = CoreWithDownCircuit(SupervisedCircuitKind.Lightweight);
        dialog.MarkReloadableWindow("c1");
        Assert.Equal(SupervisorActionType.ReloadWindow, Assert.Single(dialog.Sweep(T0.AddSeconds(60))).Type);
    }

    [Fact]
    public void SupervisorWaitsForAHiddenPoolSlotToBeShown()
    {
        var core = CoreWithDownCircuit(SupervisedCircuitKind.PoolView, slotOnScreen: false);
        Assert.Empty(core.Sweep(T0.AddMinutes(5)));
        core.OnViewShown(7, T0.AddMinutes(5));
        Assert.Equal(SupervisorActionType.ReloadViewSmart, Assert.Single(core.Sweep(T0.AddMinutes(5))).Type);
    }

    [Fact]
    public void SupervisorFailedDispatchAndGoneViews()
    {
        var core = CoreWithDownCircuit(SupervisedCircuitKind.MainWindow);
        core.Sweep(T0.AddSeconds(60));
        core.OnRecoveryDispatchFailed("c1", T0.AddSeconds(61));
        Assert.Empty(core.Sweep(T0.AddSeconds(90)));
        Assert.Equal(SupervisorActionType.TerminateCircuit, Assert.Single(core.Sweep(T0.AddSeconds(91))).Type);

        var connected = CoreWithDownCircuit(SupervisedCircuitKind.PoolView);
        connected.OnViewGone("c1", T0.AddSeconds(60));
        Assert.Empty(connected.Sweep(T0.AddHours(1)));

        var neverConnected = new CircuitSupervisorCore();
        neverConnected.OnCircuitOpened("c2", "u", SupervisedCircuitKind.Unknown, -1, -1, T0);
        neverConnected.OnConnectionUp("c2", T0);
        neverConnected.UpdateDescriptor("c2", "u", SupervisedCircuitKind.PoolView, 1, 2);
        neverConnected.OnConnectionDown("c2", "u", T0, true);
        neverConnected.OnViewGone("c2", T0);
        Assert.Equal(SupervisorActionType.TerminateCircuit, Assert.Single(neverConnected.Sweep(T0)).Type);
    }

    [Fact]
    public void ClosedLightweightWindowRetiresClosedCircuitsAndTerminatesSurvivors()
    {
        var core = CoreWithDownCircuit(SupervisedCircuitKind.Lightweight);
        core.OnCircuitOpened("c2", "u", SupervisedCircuitKind.Lightweight, 3, -1, T0);
        core.OnCircuitClosed("c2");
        var action = Assert.Single(core.OnLightweightWindowClosed(3));
        Assert.Equal(("c1", SupervisorActionType.TerminateCircuit), (action.CircuitId, action.Type));
    }

    [Fact]
    public void PoisonedModuleMapReloadsUntilTheBreakerOpens()
    {
        var core = CoreWithDownCircuit(SupervisedCircuitKind.PoolView);
        var first = core.OnModuleMapPoisoned(SupervisedCircuitKind.PoolView, 3, 7, "u", T0);
        Assert.True(first.SuppressErrorPage);
        Assert.Equal(("c1", SupervisorActionType.ReloadViewSmart), (first.Action!.CircuitId, first.Action.Type));
        var reloadedPage = core.OnModuleMapPoisoned(SupervisedCircuitKind.PoolView, 3, 7, "u", T0.AddSeconds(5));
        Assert.True(reloadedPage.SuppressErrorPage);
        Assert.Null(reloadedPage.Action);

        Assert.NotNull(core.OnModuleMapPoisoned(SupervisedCircuitKind.PoolView, 3, 7, "u", T0.AddSeconds(30)).Action);
        Assert.NotNull(core.OnModuleMapPoisoned(SupervisedCircuitKind.PoolView, 3, 7, "u", T0.AddSeconds(60)).Action);
        var tripped = core.OnModuleMapPoisoned(SupervisedCircuitKind.PoolView, 3, 7, "u", T0.AddSeconds(90));
        Assert.False(tripped.SuppressErrorPage);
        Assert.Null(tripped.Action);

        Assert.True(core.TryClaimPoisonAutoReload(3, T0));
        Assert.False(core.TryClaimPoisonAutoReload(3, T0.AddSeconds(10)));
        Assert.True(core.TryClaimPoisonAutoReload(3, T0.AddSeconds(31)));
    }
}
