using ElectronNET.API;
using Microsoft.Extensions.DependencyInjection;
using Norvanex.Services;
using VulcanShared.Services;
using Xunit;

namespace Norvanex.Tests;

public class WebEmbedTests
{
    [Fact]
    public async Task AWebEmbedIsANativeViewOfItsTabThatNavigatesAndGoesWithTheTab()
    {
        await using var window = await WindowsTests.OpenWindowAsync("/brains");
        var tab = window.Tabs.GetActiveTab();
        await window.Tabs.CreateBrainsTabAsync(true);
        await window.Tabs.ActivateTabAsync(tab);
        // The tab's own view shows its page, and the note there renders the embed.
        var slot = window.Page.Program.Services.GetRequiredService<ElectronGlobalWebViewPoolManager>().GetSlotForTab(tab.Id);
        var view = new ProgramWindow(window.Page.Program);
        view.Show(new Uri(Electron.HostHook.Views[slot.BrowserViewId.ToString()].Url!).PathAndQuery);
        var embed = view.Services.GetRequiredService<IWebEmbedRenderer>();
        var navigated = new TaskCompletionSource<string>();
        embed.OnNavigatedEvent = (_, e) => navigated.TrySetResult(e.Url);
        view.Render(embed.Render("example.org/start", "", ""));

        var native = await WindowsTests.WaitForAsync(() => Electron.HostHook.Views.Values.FirstOrDefault(v => !v.Pooled && v.ParentTabId == tab.Id.ToString()));
        Assert.Equal(("https://example.org/start", window.Id), (native.Url, native.WindowId));
        embed.Navigate("https://example.org/next");
        Assert.Equal("https://example.org/next", await navigated.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.True(embed.CanGoBack);

        await window.Tabs.RemoveTabAsync(tab.Id);
        Assert.False(Electron.HostHook.Views.ContainsKey(native.Id));
        await view.DisposeComponentsAsync();
    }
}
