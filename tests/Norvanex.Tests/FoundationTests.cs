using System.Reflection;
using Bunit;
using ElectronNET.API;
using Microsoft.Extensions.DependencyInjection;
using Norvanex.Services;
using TheBrain.Core;
using TheBrain.Sys.Logging;
using Venus;
using Xunit;

namespace Norvanex.Tests;

public class FoundationTests
{
    [Fact]
    public void AcceleratorsTakeElectronsModifierOrderAndKeyNames()
    {
        // Shift and Command are written Command first, and the comma key as ",".
        var binding = new KeyboardInputBinding(new KeyboardKey(ConsoleKey.OemComma), KeyboardModifiers.Shift | KeyboardModifiers.Command);
        Assert.Equal("Command+Shift+,", ElectronAcceleratorConverter.ToAccelerator(binding));

        var unknown = new KeyboardInputBinding(new KeyboardKey(ConsoleKey.Sleep), KeyboardModifiers.Control);
        // Sleep has no accelerator, so it is skipped and the next binding's F5 is returned.
        var first = ElectronAcceleratorConverter.GetFirstAccelerator([unknown, new(new KeyboardKey(ConsoleKey.F5))]);
        Assert.Equal("F5", first);
        // With no convertible binding the result is null.
        Assert.Null(ElectronAcceleratorConverter.GetFirstAccelerator([unknown]));
    }

    [Fact]
    public void OklchConvertsToAndFromRgb()
    {
        // Pure red comes to L 0.628, C 0.258, h about 29.2°.
        var (l, c, h) = OklchColorUtils.RgbToOklch(255, 0, 0);
        Assert.Equal(0.628, l, 3);
        Assert.Equal(0.258, c, 3);
        Assert.Equal(29.23, h, 1);
        // Converting back gives exactly 255, 0, 0.
        Assert.Equal((255, 0, 0), OklchColorUtils.OklchToRgb(l, c, h));
        // Lightness 1 with no chroma is white.
        Assert.Equal((255, 255, 255), OklchColorUtils.OklchToRgb(1, 0, 0));
        Assert.True(OklchColorUtils.IsDark(20, 20, 30));
        Assert.False(OklchColorUtils.IsDark(240, 240, 240));
    }
}

public class StartupFoundationTests
{
    [Fact]
    public async Task ADevelopmentRunKeepsItsDataApartOnPortsOfItsOwn()
    {
        var program = await StartedProgram.StartAsync();
        var config = program.Services.GetRequiredService<CoreConfiguration>();
        Assert.True(DevelopmentIsolation.IsIsolated);
        Assert.Equal("WelreLioDev", Path.GetFileName(DevelopmentIsolation.RootDirectory));
        Assert.Equal(DevelopmentIsolation.ApplicationDataDirectory, config.ApplicationDataDirectory);
        Assert.Equal(DevelopmentIsolation.BrainDataDirectory, config.BrainDataDirectory);
        Assert.Equal("WelreLio Dev", Electron.App.Name);
        Assert.IsType<IsolatedLocalFileAssociations>(program.Services.GetRequiredService<VulcanShared.Pages.ContentWindow.ILocalFileAssociations>());
        Assert.Contains($"Set {DevelopmentIsolation.UseProductionDataVariable}=true to use the installed app's data.", await ProgramLog.ReadAsync());

        // The build's ports (web 8001, socket 8000) shifted by ten, and past any port in use: the program listens on its web port.
        var webPort = ElectronNET.ElectronNetRuntime.AspNetWebPort;
        var socketPort = ElectronNET.ElectronNetRuntime.ElectronSocketPort!.Value;
        // The web port is at least 8011 and odd, the socket port at least 8010, and the two
        // differ.
        Assert.True(webPort >= 8011 && webPort % 2 == 1 && socketPort >= 8010 && socketPort != webPort);
        Assert.Equal(webPort, program.Http.BaseAddress!.Port);
        // The method is private and static, so it is reached through reflection.
        var findFreePort = typeof(ElectronPortSelector).GetMethod("FindFreePort", BindingFlags.NonPublic | BindingFlags.Static)!;
        Assert.NotEqual(webPort, (int)findFreePort.Invoke(null, [webPort, 2, null])!); // the port the program holds is passed by
    }

    [Fact]
    public async Task AProxySettingIsHandedToTheHost()
    {
        var program = await StartedProgram.StartAsync();
        var settings = program.Services.GetRequiredService<TheBrain.Client.CoreSettings>();
        var bridge = program.Services.GetRequiredService<ElectronDekuBridge>();
        // The last proxy-configure call's argument is parsed and re-read as raw JSON for an exact
        // comparison.
        string Configured() => System.Text.Json.JsonDocument.Parse((string)Electron.HostHook.LastCalls["proxy-configure"][0]).RootElement.GetRawText();
        // At start-up the proxy is off and every field is null or false.
        Assert.Equal("""{"enabled":false,"address":null,"port":null,"authenticationRequired":false,"username":null,"password":null}""", Configured()); // at start-up
        try
        {
            (settings.UseProxy, settings.ProxyAddress, settings.ProxyPort, settings.ProxyAuthenticationRequired, settings.ProxyUsername, settings.ProxyPassword) = (true, "proxy.local", "3128", true, "me", "pw");
            await bridge.ApplyProxySettingsAsync();
            Assert.Equal("""{"enabled":true,"address":"proxy.local","port":"3128","authenticationRequired":true,"username":"me","password":"pw"}""", Configured());
        }
        finally
        {
            (settings.UseProxy, settings.ProxyAddress, settings.ProxyPort, settings.ProxyAuthenticationRequired, settings.ProxyUsername, settings.ProxyPassword) = (false, null, null, false, null, null);
            await bridge.ApplyProxySettingsAsync();
        }
    }

    [Fact]
    public async Task RendererErrorsStallsAndBrainOpenTimingAreWrittenToTheProgramsLog()
    {
        var program = await StartedProgram.StartAsync();
        // The log goes to a Logs folder under the application data directory.
        Assert.Equal(Path.Combine(program.Services.GetRequiredService<CoreConfiguration>().ApplicationDataDirectory, "Logs"), LogManager.LogOutputDirectory);
        // A fresh id in each message, so waits match only this test's lines.
        var id = Guid.NewGuid();

        // repeats 3 becomes "(repeated 3x since last report)"; source, line and column are written
        // as app.js:7:2.
        RendererErrorLog.LogJsError($$"""{"type":"error","message":"boom {{id}}","location":"/window","repeats":3,"source":"app.js","lineno":7,"colno":2}""");
        // Each stack line goes on its own line, indented two spaces; suppressed 2 adds a
        // rate-limit note.
        RendererStallLog.LogRendererStall($$"""{"message":"Renderer stalled {{id}}","lines":["at a"],"suppressed":2}""");
        // Input that isn't JSON is still logged, marked unparsed.
        RendererErrorLog.LogJsError($"not json {id}");

        Assert.True(await ProgramLog.WaitForAsync($"Renderer error: boom {id} (repeated 3x since last report)"));
        Assert.True(await ProgramLog.WaitForAsync("source=app.js:7:2"));
        Assert.True(await ProgramLog.WaitForAsync($"Renderer stalled {id}{Environment.NewLine}  at a"));
        Assert.True(await ProgramLog.WaitForAsync("(2 earlier stall(s) not reported: rate limit)"));
        Assert.True(await ProgramLog.WaitForAsync($"Renderer error (unparsed): not json {id}"));

        // A brain opened from the brains list of a window's tab, as the window's view shows it.
        using var window = await ProgramWindow.OpenAsync();
        var windowId = Electron.WindowManager.BrowserWindows.First(w => w.Url != null).Id;
        var name = "Timed " + id;
        await program.Services.GetRequiredService<TheBrain.Client.BrainStore>().CreateBrainAsync(program.Services.GetRequiredService<VulcanShared.Model.VulcanClientInfo>().UserId, name);
        var tab = await program.Services.GetRequiredService<ElectronWindowManager>().GetOrCreateWindowTabManager(windowId, window.Services).CreateBrainsTabAsync(true);
        window.Services.GetRequiredService<TheBrain.Client.TabState>().SetProxyTabState(tab.TabState);
        // The view joins as the pool view of that window.
        window.Services.GetRequiredService<ElectronCircuitContext>().Initialize(ElectronCircuitType.PoolView, windowId, 1);
        var list = window.Show("/brains");
        const string Timing = "BRAIN_OPEN_TIMING plex-render-complete approach=in-place elapsedMs=";
        // Timing lines already in the log are counted first, so only the line from this click
        // satisfies the wait.
        var opened = ProgramLog.Count(await ProgramLog.ReadAsync(), Timing);
        list.WaitForElements("a.brain-name").Single(a => a.TextContent == name).Click();
        Assert.True(await ProgramLog.WaitForAsync(Timing, times: opened + 1));
        Assert.True(await ProgramLog.WaitForAsync("BRAIN_OPEN_TIMING setup-complete approach=in-place", times: opened + 1));
    }

    [Fact]
    public void SharedPathsBecomeLinksFilesAndFolderCounts()
    {
        var folder = Directory.CreateTempSubdirectory("norvanex-share").FullName;
        var link = Path.Combine(folder, "Example.url");
        File.WriteAllText(link, "[InternetShortcut]\nURL=https://example.org/page\n");
        var file = Path.Combine(folder, "notes.txt");
        File.WriteAllText(file, "text");

        // A .url shortcut becomes a link, a file stays a file, a folder is only counted, and a
        // missing path is dropped.
        QuickCaptureShares.AddPaths([link, file, folder, Path.Combine(folder, "missing.txt")]);

        var content = Assert.Single(QuickCaptureShares.TakeContent()!);
        Assert.Equal("https://example.org/page", Assert.Single(content.Links).Url);
        var (files, folders) = QuickCaptureShares.TakeFiles();
        Assert.Equal([file], files);
        Assert.Equal(1, folders);
        // TakeFiles empties what it returns, so a second call finds nothing.
        Assert.Empty(QuickCaptureShares.TakeFiles().Item1);
        // Done with the content's id removes it, after which no content is left.
        QuickCaptureShares.Done([content.Id]);
        Assert.Null(QuickCaptureShares.TakeContent());
        Assert.False(QuickCaptureShares.ImportMailbox()); // no share mailbox on this system, nor in a development run
    }
}
