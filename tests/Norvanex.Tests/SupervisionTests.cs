using System.Collections;
using System.Reflection;
using ElectronNET.API;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Server.Circuits;
using Microsoft.Extensions.DependencyInjection;
using Norvanex.Services;
using Xunit;

namespace Norvanex.Tests;

/// <summary>Circuit supervision in the started program.</summary>
public class SupervisionTests
{
    /// <summary>
    /// Reflection flags for the supervisor's private fields and methods; the test breaks if those
    /// members are renamed.
    /// </summary>
    private static readonly BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    [Fact]
    public async Task ASilentWindowCircuitIsReloadedOnceTheResumeGraceHasPassed()
    {
        using var window = await ProgramWindow.OpenAsync();
        var supervisor = window.Program.Services.GetRequiredService<CircuitSupervisorService>();
        window.Services.GetRequiredService<NavigationManager>().NavigateTo("/window?windowId=2");
        var handler = window.Services.GetServices<CircuitHandler>().OfType<LoggingCircuitHandler>().Single();
        var context = window.Services.GetRequiredService<ElectronCircuitContext>();
        var id = "window-" + Guid.NewGuid();
        var circuit = BackendTests.MakeCircuit(id);
        await handler.OnCircuitOpenedAsync(circuit, default);
        // Set between open and connection-up, so the connection-down log line carries
        // type=MainWindow and window=2.
        context.Initialize(ElectronCircuitType.MainWindow, 2);
        await handler.OnConnectionUpAsync(circuit, default);
        await handler.OnConnectionDownAsync(circuit, default);
        Assert.True(await ProgramLog.WaitForAsync($"Circuit connection down: id={id} uri=http://localhost/window?windowId=2 type=MainWindow window=2"));

        var core = typeof(CircuitSupervisorService).GetField("core", Private)!.GetValue(supervisor)!;
        var entry = ((IDictionary)core.GetType().GetField("_circuits", Private)!.GetValue(core)!)[id]!;
        // Puts the entry's deadline one second in the past, so the next sweep treats it as expired
        // without waiting.
        void PassDeadline() => entry.GetType().GetField("Deadline")!.SetValue(entry, DateTime.UtcNow.AddSeconds(-1));
        void Sweep() => typeof(CircuitSupervisorService).GetMethod("Sweep", Private)!.Invoke(supervisor, null);

        Electron.PowerMonitor.Emit("suspend");
        PassDeadline(); // the grace ran out while the machine slept
        Electron.PowerMonitor.Emit("resume");
        Sweep();
        // The resume is expected to grant a fresh grace, so this sweep must not reload within 300
        // ms.
        Assert.False(await ProgramLog.WaitForAsync($"supervisor-reloadWindow ok for circuit {id}", 300));

        PassDeadline();
        Sweep();
        Assert.True(await ProgramLog.WaitForAsync($"supervisor-reloadWindow ok for circuit {id}"));
        Assert.Equal("{\"windowId\":2}", Electron.HostHook.LastCalls["supervisor-reloadWindow"][0]);

        await handler.OnCircuitClosedAsync(circuit, default);
        Assert.True(context.IsClosed);
    }
}
