using System.Collections;
using System.Reflection;
using Deku.Services;
using ElectronNET.API;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Server.Circuits;
using Microsoft.Extensions.DependencyInjection;
using Norvanex.Services;
using TheBrain.Core;
using TheBrain.Sys;
using VulcanShared;
using Xunit;

namespace Norvanex.Tests;

/// <summary>Circuit supervision (jobs 58, 59), with the services joined as Program registers them.</summary>
public class SupervisionTests
{
    private sealed class PageNavigation : NavigationManager
    {
        public PageNavigation() => Initialize("http://127.0.0.1:8001/", "http://127.0.0.1:8001/window");
    }

    private static readonly BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    [Fact]
    public async Task ASilentWindowCircuitIsReloadedOnceTheResumeGraceHasPassed()
    {
        LogCapture.Begin();
        var builder = WebApplication.CreateBuilder();
        builder.Services.AddServerSideBlazor();
        builder.Services.AddSingleton<ElectronWindowEventService>();
        builder.Services.AddSingleton<ElectronPowerMonitorService>();
        builder.Services.AddSingleton<BlazorCircuitControl>();
        builder.Services.AddSingleton<CircuitSupervisorService>();
        var config = new CoreConfiguration { ApplicationDataDirectory = Path.Combine(Path.GetTempPath(), "norvanex-supervision-" + Guid.NewGuid()) };
        builder.Services.AddSingleton(config);
        builder.Services.AddSingleton(new BackendPlatformInfo());
        var localizer = new CoreConfigurationLocalizer(config);
        builder.Services.AddSingleton<ILocalizer>(localizer);
        builder.Services.AddSingleton(new DesktopSettings(config));
        builder.Services.AddSingleton<IDeviceSettings>(sp => sp.GetRequiredService<DesktopSettings>());
        builder.Services.AddSingleton<ElectronBrowserViewManager>();
        builder.Services.AddSingleton<ElectronGlobalWebViewPoolManager>();
        builder.Services.AddScoped<ElectronCircuitContext>();
        builder.Services.AddScoped<NavigationManager, PageNavigation>();
        builder.Services.AddScoped<CircuitHandler, LoggingCircuitHandler>();
        await using var app = builder.Build();
        app.Services.GetRequiredService<ElectronWindowEventService>().StartListening();
        app.Services.GetRequiredService<ElectronPowerMonitorService>().Start();
        var supervisor = app.Services.GetRequiredService<CircuitSupervisorService>();
        supervisor.Start();
        var reloads = new List<string>();
        HostHook.Handle("supervisor-reloadWindow", args => { lock (reloads) reloads.Add((string)args[0]); return new { success = true }; });

        using var scope = app.Services.CreateScope();
        var handler = scope.ServiceProvider.GetServices<CircuitHandler>().OfType<LoggingCircuitHandler>().Single();
        var context = scope.ServiceProvider.GetRequiredService<ElectronCircuitContext>();
        var circuit = BackendTests.MakeCircuit("window-2");
        await handler.OnCircuitOpenedAsync(circuit, default);
        context.Initialize(ElectronCircuitType.MainWindow, 2);
        await handler.OnConnectionUpAsync(circuit, default);
        await handler.OnConnectionDownAsync(circuit, default);
        Assert.True(await LogCapture.WaitForAsync("Circuit connection down: id=window-2 uri=http://127.0.0.1:8001/window type=MainWindow window=2"));

        var core = typeof(CircuitSupervisorService).GetField("core", Private)!.GetValue(supervisor)!;
        var entry = ((IDictionary)core.GetType().GetField("_circuits", Private)!.GetValue(core)!)["window-2"]!;
        void PassDeadline() => entry.GetType().GetField("Deadline")!.SetValue(entry, DateTime.UtcNow.AddSeconds(-1));
        void Sweep() => typeof(CircuitSupervisorService).GetMethod("Sweep", Private)!.Invoke(supervisor, null);

        Electron.PowerMonitor.Emit("suspend");
        PassDeadline(); // the grace ran out while the machine slept
        Electron.PowerMonitor.Emit("resume");
        Sweep();
        await Task.Delay(200);
        Assert.Empty(reloads);

        PassDeadline();
        Sweep();
        Assert.True(await LogCapture.WaitForAsync("supervisor-reloadWindow ok for circuit window-2"));
        Assert.Equal(new[] { "{\"windowId\":2}" }, reloads);

        await handler.OnCircuitClosedAsync(circuit, default);
        Assert.True(context.IsClosed);
        HostHook.Handle("supervisor-reloadWindow", null);
        supervisor.Dispose();
    }
}
