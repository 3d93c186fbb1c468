using Norvanex.Services;
using TheBrain.Sys.Logging;
using Venus;
using Xunit;

namespace Norvanex.Tests;

public class FoundationTests
{
    [Fact]
    public void RendererErrorsAndStallsAreWrittenToTheLog()
    {
        var directory = Path.Combine(Path.GetTempPath(), "norvanex-log-" + Guid.NewGuid());
        LogManager.SetLogOutputDirectory(directory);

        RendererErrorLog.LogJsError("""{"type":"error","message":"boom","location":"/window","repeats":3,"source":"app.js","lineno":7,"colno":2}""");
        RendererStallLog.LogRendererStall("""{"message":"Renderer stalled 5s","lines":["at a"],"suppressed":2}""");
        RendererErrorLog.LogJsError("not json");
        NLog.LogManager.Flush();

        var text = File.ReadAllText(Path.Combine(directory, "Norvanex.log"));
        Assert.Contains("Renderer error: boom (repeated 3x since last report)", text);
        Assert.Contains("source=app.js:7:2", text);
        Assert.Contains("Renderer stalled 5s\n  at a", text.Replace("\r", ""));
        Assert.Contains("(2 earlier stall(s) not reported: rate limit)", text);
        Assert.Contains("Renderer error (unparsed): not json", text);
    }

    [Fact]
    public void AcceleratorsTakeElectronsModifierOrderAndKeyNames()
    {
        var binding = new KeyboardInputBinding(new KeyboardKey(ConsoleKey.OemComma), KeyboardModifiers.Shift | KeyboardModifiers.Command);
        Assert.Equal("Command+Shift+,", ElectronAcceleratorConverter.ToAccelerator(binding));

        var unknown = new KeyboardInputBinding(new KeyboardKey(ConsoleKey.Sleep), KeyboardModifiers.Control);
        var first = ElectronAcceleratorConverter.GetFirstAccelerator([unknown, new(new KeyboardKey(ConsoleKey.F5))]);
        Assert.Equal("F5", first);
        Assert.Null(ElectronAcceleratorConverter.GetFirstAccelerator([unknown]));
    }

    [Fact]
    public void OklchConvertsToAndFromRgb()
    {
        var (l, c, h) = OklchColorUtils.RgbToOklch(255, 0, 0);
        Assert.Equal(0.628, l, 3);
        Assert.Equal(0.258, c, 3);
        Assert.Equal(29.23, h, 1);
        Assert.Equal((255, 0, 0), OklchColorUtils.OklchToRgb(l, c, h));
        Assert.Equal((255, 255, 255), OklchColorUtils.OklchToRgb(1, 0, 0));
        Assert.True(OklchColorUtils.IsDark(20, 20, 30));
        Assert.False(OklchColorUtils.IsDark(240, 240, 240));
    }
}

public class StartupFoundationTests
{
    [Fact]
    public void ADevelopmentRunKeepsItsDataApart()
    {
        Assert.True(DevelopmentIsolation.IsDevelopmentRun);
        Assert.True(DevelopmentIsolation.IsIsolated);
        Assert.Equal("WelreLio Dev", DevelopmentIsolation.AppName);
        // The profile is read once, at the first use; other tests' fixtures change HOME afterwards.
        var root = DevelopmentIsolation.RootDirectory;
        Assert.Equal("WelreLioDev", Path.GetFileName(root));
        Assert.Equal(Path.Combine(root, "AppData"), DevelopmentIsolation.ApplicationDataDirectory);
        Assert.Equal(Path.Combine(root, "Brains"), DevelopmentIsolation.BrainDataDirectory);
    }

    [Fact]
    public void APortInUseIsSkipped()
    {
        // A development run prefers the build's web port plus ten (8001 + 10); it steps by two past a taken port.
        using var taken = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 8011);
        try { taken.Start(); } catch (System.Net.Sockets.SocketException) { } // already taken by another run: as good
        ElectronPortSelector.SeedWebPort();
        Assert.NotEqual(8011, ElectronNET.ElectronNetRuntime.AspNetWebPort);
        Assert.True(ElectronNET.ElectronNetRuntime.AspNetWebPort > 8011);
        Assert.True(ElectronNET.ElectronNetRuntime.AspNetWebPort % 2 == 1);

        ElectronPortSelector.SeedSocketPortForDotnetFirstLaunch();
        Assert.NotNull(ElectronNET.ElectronNetRuntime.ElectronSocketPort);
        Assert.NotEqual(ElectronNET.ElectronNetRuntime.AspNetWebPort, ElectronNET.ElectronNetRuntime.ElectronSocketPort);
    }

    [Fact]
    public async Task AProxySettingIsHandedToTheHost()
    {
        var settings = new TheBrain.Client.CoreSettings { UseProxy = true, ProxyAddress = "proxy.local", ProxyPort = "3128", ProxyAuthenticationRequired = true, ProxyUsername = "me", ProxyPassword = "pw" };
        await ElectronProxyService.ApplyProxyConfigurationAsync(settings);
        var config = System.Text.Json.JsonDocument.Parse((string)ElectronNET.API.Electron.HostHook.LastCalls["proxy-configure"][0]).RootElement;
        Assert.Equal("""{"enabled":true,"address":"proxy.local","port":"3128","authenticationRequired":true,"username":"me","password":"pw"}""", config.GetRawText());

        await ElectronProxyService.ApplyProxyConfigurationAsync(new TheBrain.Client.CoreSettings { ProxyAddress = "ignored", ProxyUsername = "me" });
        config = System.Text.Json.JsonDocument.Parse((string)ElectronNET.API.Electron.HostHook.LastCalls["proxy-configure"][0]).RootElement;
        Assert.Equal("""{"enabled":false,"address":null,"port":null,"authenticationRequired":false,"username":null,"password":null}""", config.GetRawText());
    }

    [Fact]
    public void SharedPathsBecomeLinksFilesAndFolderCounts()
    {
        var folder = Directory.CreateTempSubdirectory("norvanex-share").FullName;
        var link = Path.Combine(folder, "Example.url");
        File.WriteAllText(link, "[InternetShortcut]\nURL=https://example.org/page\n");
        var file = Path.Combine(folder, "notes.txt");
        File.WriteAllText(file, "text");

        QuickCaptureShares.AddPaths([link, file, folder, Path.Combine(folder, "missing.txt")]);

        var content = Assert.Single(QuickCaptureShares.TakeContent()!);
        Assert.Equal("https://example.org/page", Assert.Single(content.Links).Url);
        var (files, folders) = QuickCaptureShares.TakeFiles();
        Assert.Equal([file], files);
        Assert.Equal(1, folders);
        Assert.Empty(QuickCaptureShares.TakeFiles().Item1);
        QuickCaptureShares.Done([content.Id]);
        Assert.Null(QuickCaptureShares.TakeContent());
        Assert.False(QuickCaptureShares.ImportMailbox()); // no share mailbox on this system, nor in a development run
    }
}
