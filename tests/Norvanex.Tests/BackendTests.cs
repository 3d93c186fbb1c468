using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using Bunit;
using ElectronNET.API;
using Microsoft.AspNetCore.Components.Server.Circuits;
using Microsoft.Extensions.DependencyInjection;
using Norvanex.Services;
using TheBrain.Client;
using VulcanShared.Services;
using VulcanShared.Services.CircuitSupervision;
using Xunit;

namespace Norvanex.Tests;

/// <summary>The started program's log file, in its log directory.</summary>
internal static class ProgramLog
{
    /// <summary>
    /// Starts the shared program and flushes NLog first, so lines the program has logged are on
    /// disk before the file is read.
    /// </summary>
    public static async Task<string> ReadAsync()
    {
        await StartedProgram.StartAsync();
        NLog.LogManager.Flush();
        var path = Path.Combine(TheBrain.Sys.Logging.LogManager.LogOutputDirectory!, "Output.log");
        // ReadWrite and Delete sharing lets this read open the file while the program's logger
        // still holds it open for writing.
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
        return await reader.ReadToEndAsync();
    }

    /// <summary>
    /// Split gives one more piece than there are matches: "a|b|c" split on "|" gives 3 pieces, so 2
    /// matches.
    /// </summary>
    public static int Count(string log, string text) => log.Split(text).Length - 1;

    /// <summary>Whether the log comes to hold the text (at least <paramref name="times"/> times) within the time.</summary>
    public static async Task<bool> WaitForAsync(string text, int timeoutMs = 5000, int times = 1)
    {
        // Only the delays count toward the timeout, not the time spent reading, so the real wait
        // can run past timeoutMs. The default 5000 allows up to 50 reads, and a timeout of 0 or
        // less returns false without reading.
        for (var waited = 0; waited < timeoutMs; waited += 100)
        {
            if (Count(await ReadAsync(), text) >= times) return true;
            await Task.Delay(100);
        }
        return false;
    }
}

public class BackendTests
{
    /// <summary>
    /// The supervisor core takes the time as an argument, so its tests run on this fixed clock
    /// instead of the real one.
    /// </summary>
    private static readonly DateTime T0 = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public async Task MemoryStatsAreLoggedPeriodicallyAndACaptureReportsItCouldNotRun()
    {
        var program = await StartedProgram.StartAsync();
        var service = program.Services.GetRequiredService<MemoryDiagnosticsService>();
        // Reads the service's private timer by its field name, so renaming _statsTimer breaks this
        // test.
        var timer = (Timer)typeof(MemoryDiagnosticsService).GetField("_statsTimer", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(service)!;
        timer.Change(TimeSpan.Zero, TimeSpan.FromMinutes(10)); // the program's 10 minute period, its next tick brought forward
        Assert.True(await ProgramLog.WaitForAsync("Memory stats (periodic): working set"));

        var diagnostics = program.Services.GetRequiredService<Deku.Services.IMemoryDiagnosticsService>();
        // The capture cannot run here. It must return null, log the failure and leave IsCapturing
        // false.
        Assert.Null(await diagnostics.CaptureGCDumpAsync(Path.Combine(StartedProgram.Home, "gcdump-" + Guid.NewGuid())));
        Assert.True(await ProgramLog.WaitForAsync("GCDump capture failed"));
        Assert.False(service.IsCapturing);
    }

    [Fact]
    public async Task AToolbarOverlayShownInATabDimsItsWindowsToolbarAndAClickThereDismissesIt()
    {
        var windowId = Electron.WindowManager.BrowserWindows.First(w => w.Url != null).Id;
        using var toolbar = await ProgramWindow.OpenAsync();
        var page = toolbar.Show($"/window?windowId={windowId}");
        using var tab = await ProgramWindow.OpenAsync();
        // The tab's circuit is set up as a pool view in that window, and its tab counts as active,
        // so its overlays reach that window's toolbar.
        tab.Services.GetRequiredService<ElectronCircuitContext>().Initialize(ElectronCircuitType.PoolView, windowId, 1);
        tab.Services.GetRequiredService<TabState>().SetIsActiveTabFunc(() => true);
        var overlays = tab.Services.GetRequiredService<ICrossCircuitOverlayService>();
        var clicked = new List<string>();
        overlays.OnToolbarOverlayClicked += (_, id) => clicked.Add(id);

        // The dismissible flag is what makes a click on the toolbar's overlay report this id back.
        overlays.NotifyOverlayShowing("dialog-" + windowId, isDismissible: true);
        var overlay = page.WaitForElement("div.fixed.h-full");
        overlay.Click();
        Assert.Equal(new[] { "dialog-" + windowId }, clicked);

        overlays.NotifyOverlayHiding("dialog-" + windowId);
        // Hiding reaches the toolbar's circuit asynchronously, so the check retries until the
        // overlay is gone.
        page.WaitForAssertion(() => Assert.Empty(page.FindAll("div.fixed.h-full")));
    }

    [Fact]
    public async Task SleepPausesWebEmbedPollingAndWakingResumesIt()
    {
        var program = await StartedProgram.StartAsync();
        var views = program.Services.GetRequiredService<ElectronBrowserViewManager>();
        var polls = 0;
        // Stubs the host's poll call and counts the calls. Interlocked is used because the handler
        // may run off the test's thread.
        HostHook.Handle("webembed-pollNavigationEvents", _ => { Interlocked.Increment(ref polls); return new { success = true }; });
        var tab = Guid.NewGuid();
        try
        {
            await views.CreateBrowserViewAsync("https://example.org", 1, tab);
            // Gives polling time to run at least once.
            await Task.Delay(700);
            Assert.True(polls > 0);

            Electron.PowerMonitor.Emit("suspend");
            Assert.True(program.Services.GetRequiredService<ElectronPowerMonitorService>().IsSuspended);
            await Task.Delay(600); // a poll under way ends
            var asleep = polls;
            // No new polls over 1500 ms shows that polling has stopped while suspended.
            await Task.Delay(1500);
            Assert.Equal(asleep, polls);

            Electron.PowerMonitor.Emit("resume");
            // Leaves time for polling to start again after resume.
            await Task.Delay(3200);
            Assert.True(polls > asleep);
        }
        finally
        {
            // Removes the stub and the tab's views even when an assertion fails, so later tests
            // see neither.
            HostHook.Handle("webembed-pollNavigationEvents", null);
            await views.DestroyViewsForParentTabAsync(tab);
        }
    }

    /// <summary>A Blazor circuit with the given id, as the framework's own types make it (no live connection).</summary>
    internal static Circuit MakeCircuit(string id)
    {
        // Builds the framework's internal CircuitHost and CircuitId types by reflection. Renaming
        // them in ASP.NET Core breaks this.
        var assembly = typeof(Circuit).Assembly;
        var hostType = assembly.GetType("Microsoft.AspNetCore.Components.Server.Circuits.CircuitHost")!;
        var idType = assembly.GetType("Microsoft.AspNetCore.Components.Server.Circuits.CircuitId")!;
        var all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        // Skipping the constructor leaves every field but CircuitId unset, so only code that reads
        // the circuit's id can use it.
        var host = RuntimeHelpers.GetUninitializedObject(hostType);
        hostType.GetField("<CircuitId>k__BackingField", all)!.SetValue(host, Activator.CreateInstance(idType, all, null, new object[] { "secret-" + id, id }, null));
        return (Circuit)Activator.CreateInstance(typeof(Circuit), all, null, new[] { host }, null)!;
    }

    [Fact]
    public async Task EvictionWaitsOutSuspendGivesAResumeGraceThenTerminatesTheStillDisconnected()
    {
        // Nothing in the program makes or starts the eviction service: it runs here on the program's circuits and power monitor.
        var program = await StartedProgram.StartAsync();
        var power = program.Services.GetRequiredService<ElectronPowerMonitorService>();
        using var eviction = new CircuitEvictionService(program.Services, power);
        eviction.Start();
        // The service's private map, keyed by circuit id. Each entry holds a nullable
        // DisconnectDeadlineUtc.
        var tracked = (IDictionary)typeof(CircuitEvictionService).GetField("circuits", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(eviction)!;
        DateTime? Deadline(string id) => (DateTime?)tracked[id]!.GetType().GetField("DisconnectDeadlineUtc")!.GetValue(tracked[id]);
        // Puts the deadline one second in the past, so the next sweep finds it due.
        void Expire(string id) => tracked[id]!.GetType().GetField("DisconnectDeadlineUtc")!.SetValue(tracked[id], DateTime.UtcNow.AddSeconds(-1));
        // Calls the sweep directly instead of waiting for the service's own schedule.
        void Sweep() => typeof(CircuitEvictionService).GetMethod("Sweep", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(eviction, null);

        // Both circuits drop, then only "back" reconnects, which clears its deadline.
        foreach (var id in new[] { "away", "back" })
        {
            var circuit = MakeCircuit(id);
            eviction.OnCircuitOpened(circuit, "http://127.0.0.1/window");
            eviction.OnConnectionDown(circuit, "http://127.0.0.1/window");
        }
        eviction.OnConnectionUp(MakeCircuit("back"));
        // Dropping sets a deadline of about 10 minutes. The range allows for the time the test has
        // taken.
        Assert.InRange(Deadline("away")!.Value, DateTime.UtcNow.AddMinutes(9.9), DateTime.UtcNow.AddMinutes(10));
        Assert.Null(Deadline("back"));

        Electron.PowerMonitor.Emit("suspend");
        Assert.True(power.IsSuspended);
        // An expired deadline does not evict while the machine is suspended.
        Expire("away");
        Sweep();
        Assert.True(tracked.Contains("away"));

        Electron.PowerMonitor.Emit("resume");
        Assert.False(power.IsSuspended);
        // Resuming resets the deadline to a grace of about 5 minutes.
        Assert.InRange(Deadline("away")!.Value, DateTime.UtcNow.AddMinutes(4.9), DateTime.UtcNow.AddMinutes(5));
        Expire("away");
        Sweep();
        // Once the grace has passed, only the circuit that is still disconnected is removed.
        Assert.False(tracked.Contains("away"));
        Assert.True(tracked.Contains("back"));
        Assert.True(await ProgramLog.WaitForAsync("Terminating circuit disconnected past grace: id=away"));
    }

    [Fact]
    public void SupervisorHoldsOffOverSleepAndRecoversAfterResumeGrace()
    {
        var core = CoreWithDownCircuit(SupervisedCircuitKind.MainWindow);
        var resumed = T0.AddHours(8); // the deadline passed while the machine slept
        core.OnResume(resumed);
        Assert.Empty(core.Sweep(resumed));
        // Nothing happens at resume. The reload comes one Grace after it.
        Assert.Equal(SupervisorActionType.ReloadWindow, Assert.Single(core.Sweep(resumed + CircuitSupervisorCore.Grace)).Type);
    }

    /// <summary>
    /// Circuit c1 is opened, connected, then dropped at T0. 3 is the window id later passed to
    /// OnLightweightWindowClosed and TryClaimPoisonAutoReload, and 7 is the view id later passed to
    /// OnViewShown.
    /// </summary>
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
        // Nothing at 59 s. The first recovery comes at 60 s.
        Assert.Empty(core.Sweep(T0.AddSeconds(59)));
        var t = T0.AddSeconds(60);
        // Each strike comes one RecoveryTimeout after the one before. After MaxStrikes reloads,
        // the next sweep terminates the circuit and it is no longer counted as disconnected.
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
        // Reconnecting clears the strikes, so nothing is due even 10 minutes on.
        core.OnConnectionUp("c1", T0.AddSeconds(70));
        Assert.Empty(core.Sweep(T0.AddMinutes(10)));

        // A lightweight circuit is terminated unless it has been marked as a reloadable window, in
        // which case its window is reloaded.
        var lightweight = CoreWithDownCircuit(SupervisedCircuitKind.Lightweight);
        Assert.Equal(SupervisorActionType.TerminateCircuit, Assert.Single(lightweight.Sweep(T0.AddSeconds(60))).Type);
        var dialog = CoreWithDownCircuit(SupervisedCircuitKind.Lightweight);
        dialog.MarkReloadableWindow("c1");
        Assert.Equal(SupervisorActionType.ReloadWindow, Assert.Single(dialog.Sweep(T0.AddSeconds(60))).Type);
    }

    [Fact]
    public void SupervisorWaitsForAHiddenPoolSlotToBeShown()
    {
        // While the pool slot is off screen, nothing is done even after 5 minutes. Once view 7 is
        // shown, the reload is due at once.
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
        // A failed dispatch at 61 s leads to termination at 91 s, and not at 90 s.
        core.OnRecoveryDispatchFailed("c1", T0.AddSeconds(61));
        Assert.Empty(core.Sweep(T0.AddSeconds(90)));
        Assert.Equal(SupervisorActionType.TerminateCircuit, Assert.Single(core.Sweep(T0.AddSeconds(91))).Type);

        var connected = CoreWithDownCircuit(SupervisedCircuitKind.PoolView);
        // When the view of a circuit that had connected is gone, nothing is done for at least an
        // hour.
        connected.OnViewGone("c1", T0.AddSeconds(60));
        Assert.Empty(connected.Sweep(T0.AddHours(1)));

        // This circuit is opened as Unknown with ids of -1 and only later given a pool view
        // descriptor. When its view is gone, it is terminated on the same sweep.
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
        // c2 is in the same window 3 but closes first, so closing the window terminates only c1.
        core.OnCircuitOpened("c2", "u", SupervisedCircuitKind.Lightweight, 3, -1, T0);
        core.OnCircuitClosed("c2");
        var action = Assert.Single(core.OnLightweightWindowClosed(3));
        Assert.Equal(("c1", SupervisorActionType.TerminateCircuit), (action.CircuitId, action.Type));
    }

    [Fact]
    public void PoisonedModuleMapReloadsUntilTheBreakerOpens()
    {
        var core = CoreWithDownCircuit(SupervisedCircuitKind.PoolView);
        // The first poisoning reloads the view and hides the error page. A second one 5 s later is
        // still hidden but gets no new reload.
        var first = core.OnModuleMapPoisoned(SupervisedCircuitKind.PoolView, 3, 7, "u", T0);
        Assert.True(first.SuppressErrorPage);
        Assert.Equal(("c1", SupervisorActionType.ReloadViewSmart), (first.Action!.CircuitId, first.Action.Type));
        var reloadedPage = core.OnModuleMapPoisoned(SupervisedCircuitKind.PoolView, 3, 7, "u", T0.AddSeconds(5));
        Assert.True(reloadedPage.SuppressErrorPage);
        Assert.Null(reloadedPage.Action);

        // Reloads again at 30 s and 60 s. At 90 s the breaker opens: the error page shows and no
        // action is returned.
        Assert.NotNull(core.OnModuleMapPoisoned(SupervisedCircuitKind.PoolView, 3, 7, "u", T0.AddSeconds(30)).Action);
        Assert.NotNull(core.OnModuleMapPoisoned(SupervisedCircuitKind.PoolView, 3, 7, "u", T0.AddSeconds(60)).Action);
        var tripped = core.OnModuleMapPoisoned(SupervisedCircuitKind.PoolView, 3, 7, "u", T0.AddSeconds(90));
        Assert.False(tripped.SuppressErrorPage);
        Assert.Null(tripped.Action);

        // Auto-reload claims are per window: granted at T0, refused 10 s later, granted again at
        // 31 s.
        Assert.True(core.TryClaimPoisonAutoReload(3, T0));
        Assert.False(core.TryClaimPoisonAutoReload(3, T0.AddSeconds(10)));
        Assert.True(core.TryClaimPoisonAutoReload(3, T0.AddSeconds(31)));
    }
}
