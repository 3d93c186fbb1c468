using Bunit;
using Deku.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Norvanex.Tests;

/// <summary>The app's router, its pages and the content container, rendered with bUnit.</summary>
public class PagesTests : BunitContext
{
    public PagesTests()
    {
        Environment.SetEnvironmentVariable("HOME", Path.Combine(Path.GetTempPath(), "norvanex-pages-home"));
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddSingleton<ChannelSignInGate>();
        Services.AddScoped<Venus.VenusSession>();
        Services.AddScoped<Venus.VenusJS>();
        Services.AddScoped<Norvanex.Services.ElectronCircuitContext>();
    }

    private IRenderedComponent<App> RenderApp(string route)
    {
        Services.GetRequiredService<NavigationManager>().NavigateTo(route);
        return Render<App>();
    }

    [Fact]
    public void UnknownRouteShowsNotFound() =>
        Assert.Contains("nothing at this address", RenderApp("/no-such-page").Markup);

    [Fact]
    public void SignInOnlyChannelKeepsTheAppOnTheSignInPage()
    {
        Services.GetRequiredService<ChannelSignInGate>().IsSignInOnly = true;
        ComponentFactories.AddStub<Norvanex.Pages.LoginPage>(); // where the gate leads, not what the sign-in page shows
        RenderApp("/brains");
        Assert.EndsWith("/login", Services.GetRequiredService<NavigationManager>().Uri);
    }

    [Fact]
    public void LightweightRouteRendersTheRegisteredComponentForItsWindow()
    {
        Norvanex.Services.LightweightComponentRegistry.Register<Norvanex.Components.LightweightTestComponent>();
        var app = RenderApp("/lightweight?windowId=4&component=LightweightTestComponent");
        Assert.Contains("Lightweight Window Test", app.Markup);
        var context = Services.GetRequiredService<Norvanex.Services.ElectronCircuitContext>();
        Assert.True(context.IsLightweight);
        Assert.Contains("Component 'Nope' not found", RenderApp("/lightweight?windowId=4&component=Nope").Markup);
    }

    private sealed class NoTabManager : IWindowTabManagerAccessor
    {
        public IWindowTabManager WindowTabManager { get; private set; } = null!;
        public void SetWindowTabManager(IWindowTabManager windowTabManager) => WindowTabManager = windowTabManager;
    }

    [Fact]
    public void GraphicsBenchmarkStartsAndStopsItsCanvasModule()
    {
        Services.AddSingleton<IWindowTabManagerAccessor, NoTabManager>();
        var module = JSInterop.SetupModule("./_content/VulcanShared/js/dist/graphicsBenchmark.js");
        module.Setup<bool>("graphicsBenchmark.initialize", _ => true).SetResult(true);
        var app = RenderApp("/graphics-benchmark");

        app.WaitForAssertion(() => app.FindAll("button").Single(b => b.TextContent == "Start").Click());
        var init = module.Invocations["graphicsBenchmark.initialize"].Single();
        Assert.Equal(new object[] { "benchmark-canvas", "canvas2d", 1000, "fps-display", "renderer-info" }, init.Arguments);
        Assert.Single(module.Invocations["graphicsBenchmark.start"]);

        app.FindAll("button").Single(b => b.TextContent == "Stop").Click();
        Assert.Single(module.Invocations["graphicsBenchmark.stop"]);
        Assert.Contains(app.FindAll("button"), b => b.TextContent == "Start");
    }
}
