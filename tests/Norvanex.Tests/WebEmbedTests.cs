using ElectronNET.API;
using Norvanex.Services;
using TheBrain.Sys;
using Xunit;

namespace Norvanex.Tests;

public class WebEmbedTests
{
    private sealed class KeyLocalizer : ILocalizer
    {
        public string this[string id] => id;
    }

    [Fact]
    public async Task AWebEmbedIsANativeViewOfItsTabThatNavigatesAndGoesWithTheTab()
    {
        var views = new ElectronBrowserViewManager(new KeyLocalizer());
        var tabId = Guid.NewGuid();

        var id = await views.CreateBrowserViewAsync("example.org/start", 41, tabId);
        WebView View() => Electron.HostHook.Views.GetValueOrDefault(id.ToString());
        Assert.Equal(("https://example.org/start", 41, tabId.ToString()), (View().Url, View().WindowId, View().ParentTabId));

        await views.NavigateAsync(id, "https://example.org/next");
        Assert.Equal("https://example.org/next", View().Url);
        Assert.Equal("https://example.org/next", await views.GetCurrentUrlAsync(id));

        await views.DestroyViewsForParentTabAsync(tabId);
        Assert.Null(View());
        views.Dispose();
    }
}
