using Bunit;
using ElectronNET.API;
using Microsoft.Extensions.DependencyInjection;
using Norvanex.Services;
using TheBrain.Client;
using TheBrain.Client.Model;
using TheBrain.Core;
using TheBrain.Core.Model;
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
        // The tab's view is a separate page, shown at the address the host holds for the tab's
        // pooled slot.
        var view = new ProgramWindow(window.Page.Program);
        view.Show(new Uri(Electron.HostHook.Views[slot.BrowserViewId.ToString()].Url!).PathAndQuery);
        var embed = view.Services.GetRequiredService<IWebEmbedRenderer>();
        var navigated = new TaskCompletionSource<string>();
        embed.OnNavigatedEvent = (_, e) => navigated.TrySetResult(e.Url);
        view.Render(embed.Render("example.org/start", "", ""));

        // Tab views are pooled; the embed's native view is the one that is not, parented to the
        // tab.
        var native = await WindowsTests.WaitForAsync(() => Electron.HostHook.Views.Values.FirstOrDefault(v => !v.Pooled && v.ParentTabId == tab.Id.ToString()));
        // The bare address is shown with https added, in the tab's window.
        Assert.Equal(("https://example.org/start", window.Id), (native.Url, native.WindowId));
        embed.Navigate("https://example.org/next");
        Assert.Equal("https://example.org/next", await navigated.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.True(embed.CanGoBack);

        await window.Tabs.RemoveTabAsync(tab.Id);
        // Removing the tab also removes its embed's native view from the host.
        Assert.False(Electron.HostHook.Views.ContainsKey(native.Id));
        await view.DisposeComponentsAsync();
    }

    [Fact]
    public async Task AnImportedThoughtShowsItsFileThroughADownloadTargetAndItsUrlAsAWebEmbed()
    {
        var program = await StartedProgram.StartAsync();
        // A brain archive whose home thought holds a file and a URL.
        var store = program.Services.GetRequiredService<BrainStore>();
        var brain = store.TryOpen(await store.CreateBrainAsync(Account.LOCAL_USER_ID, "Attached"), Account.LOCAL_USER_ID)!;
        var home = brain.Brain.HomeThoughtId;
        await brain.AddAttachmentAsync(new Attachment { Id = Guid.NewGuid(), SourceId = home, Name = "plan.txt", Type = AttachmentType.File });
        await brain.AddAttachmentAsync(new Attachment { Id = Guid.NewGuid(), SourceId = home, Name = "Page", Type = AttachmentType.Url, Location = "https://example.org/attached" });
        var folder = Path.Combine(program.Services.GetRequiredService<CoreConfiguration>().BrainDataDirectory, Account.LOCAL_USER_ID.ToString(), brain.BrainId.ToString());
        // The file sits in a folder named after the home thought, under the attachment's name, so
        // the archive carries it.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(folder, home.ToString())).FullName, "plan.txt"), "Plant tomatoes.");
        var archive = Path.Combine(StartedProgram.Home, Guid.NewGuid() + ".brz");
        System.IO.Compression.ZipFile.CreateFromDirectory(folder, archive);
        await store.DeleteBrainAsync(Account.LOCAL_USER_ID, brain.BrainId); // the brains with attachments are the BrainBox's and this test's
        var imported = (await program.SendJsonAsync(HttpMethod.Post, "/api/e2e/import", body: new { path = archive }, e2e: true)).GetProperty("brainId").GetGuid();
        try
        {
            using var window = new ProgramWindow(program);
            var page = window.Show($"/brain/{imported}");
            // The links are addresses inside Electron; FromElectron turns them into requests for
            // the test's own client.
            using var shown = await program.Http.SendAsync(StartedProgram.FromElectron(page.WaitForElement(".attachment a").GetAttribute("href")!));
            Assert.Equal("Plant tomatoes.", await shown.Content.ReadAsStringAsync());
            using var saved = await program.Http.SendAsync(StartedProgram.FromElectron(page.Find(".attachment a.save").GetAttribute("href")!));
            Assert.Equal("plan.txt", saved.Content.Headers.ContentDisposition!.FileName);
            await WindowsTests.WaitForAsync(() => Electron.HostHook.Views.Values.FirstOrDefault(v => v.Url == "https://example.org/attached"));
        }
        finally
        {
            // Runs even when an assertion fails, so the imported brain does not outlive the test.
            await store.DeleteBrainAsync(Account.LOCAL_USER_ID, imported);
        }
    }
}
