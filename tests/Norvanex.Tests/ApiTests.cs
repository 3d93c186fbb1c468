using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Norvanex.Services;
using ElectronNET.API;
using ModelContextProtocol.Client;
using TheBrain.Client.Model;
using Xunit;

namespace Norvanex.Tests;

/// <summary>
/// Makes the started program's scratch HOME before any test starts it: while the folder is missing .NET reads the
/// user profile as "", and the program's data directories would land in the working directory.
/// </summary>
/// <summary>The local API, MCP, E2E, file and quick-capture endpoints of the started program.</summary>
public class ApiTests : IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync, which xUnit runs on a fresh instance of this class before each
    /// test.
    /// </summary>
    private StartedProgram host = null!;
    /// <summary>
    /// Every window opened by ShowAsync, disposed in DisposeAsync; the started program itself is
    /// not disposed here.
    /// </summary>
    private readonly List<ProgramWindow> _windows = new();
    /// <summary>
    /// Keyed by web view Id so each tab's page is opened once; another ShowAsync for the same view
    /// would open a second window on it.
    /// </summary>
    private readonly Dictionary<string, NavigationManager> _tabs = new();
    private TheBrain.Core.CoreConfiguration Core => host.Services.GetRequiredService<TheBrain.Core.CoreConfiguration>();
    public async Task InitializeAsync() => host = await StartedProgram.StartAsync();
    public Task DisposeAsync() { _windows.ForEach(w => w.Dispose()); return Task.CompletedTask; }

    /// <summary>
    /// The active tab of the program's first window as Electron shows it: the window's page, then the web view of its
    /// active tab, whose content circuit (the NorvanexContainer) carries out App Control's e2e:* messages. Returns the tab's navigation.
    /// </summary>
    private BrowserWindow First => Electron.WindowManager.BrowserWindows.Where(w => w.Url != null && new Uri(w.Url).GetLeftPart(UriPartial.Path) == host.Http.BaseAddress!.ToString()).MinBy(w => w.Id)!;

    private async Task<NavigationManager> ShowActiveTabAsync(BrowserWindow? window = null)
    {
        var first = window ?? First;
        // The window page opens only on the first call or for a window passed in; later calls for
        // First reuse the page already open.
        if (_windows.Count == 0 || window != null)
            await ShowAsync($"{host.Http.BaseAddress}window?windowId={first.Id}");
        var (windows, pool) = (host.Services.GetRequiredService<ElectronWindowManager>(), host.Services.GetRequiredService<ElectronGlobalWebViewPoolManager>());
        WebView? view = null;
        // Polls because the active tab, its pool slot and the host's view come up asynchronously;
        // any of them missing counts as not yet ready.
        await UntilAsync(() => (view = windows.GetWindowTabManager(first.Id)?.GetActiveTab() is { } tab && pool.GetSlotForTab(tab.Id) is { } slot
            ? Electron.HostHook.Views.GetValueOrDefault(slot.BrowserViewId.ToString()) : null) != null);
        if (!_tabs.TryGetValue(view!.Id, out var page))
            _tabs[view.Id] = page = await ShowAsync(view.Url!);
        // The tab is ready only once its page has left "/loading".
        await UntilAsync(() => !page.Uri.Contains("/loading"));
        return page;
    }

    /// <summary>
    /// Each call opens a new program window; only the path and query of url are used, so its host
    /// part is ignored.
    /// </summary>
    private async Task<NavigationManager> ShowAsync(string url)
    {
        _windows.Add(await ProgramWindow.OpenAsync());
        _windows[^1].Show(new Uri(url).PathAndQuery);
        return _windows[^1].Services.GetRequiredService<NavigationManager>();
    }

    private static async Task UntilAsync(Func<bool> done)
    {
        // Counts only the 50 ms delays, so a slow done() can stretch the real wait past 30 s.
        // done() is checked before the first delay, so a condition that already holds costs no
        // wait.
        for (var waited = 0; !done(); waited += 50)
        {
            Assert.True(waited < 30_000, "timed out");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// path is relative to "/api/e2e/" and takes no leading slash.
    /// </summary>
    private Task<JsonElement> E2E(HttpMethod method, string path, object? body = null) => host.SendJsonAsync(method, "/api/e2e/" + path, body: body, e2e: true);

    /// <summary>
    /// The thought is named name + " idea"; the state checks below depend on that suffix.
    /// </summary>
    private async Task<(Guid Brain, Guid Thought)> BrainWithThoughtAsync(string name)
    {
        var brainId = (await E2E(HttpMethod.Post, "brain", new { name })).GetProperty("brainId").GetGuid();
        var thoughtId = (await E2E(HttpMethod.Post, $"brain/{brainId}/thought", new { name = name + " idea" })).GetProperty("thoughtId").GetGuid();
        return (brainId, thoughtId);
    }

    [Fact]
    public async Task LocalApiKeyIsCheckedOnEveryApiRequest()
    {
        using var noKey = await host.Http.SendAsync(host.Request(HttpMethod.Get, "/api/app/state"));
        // Both a missing key and an unknown key give 401, unlike the 403 given below to a valid
        // key of another user.
        Assert.Equal(HttpStatusCode.Unauthorized, noKey.StatusCode);
        using var wrongKey = await host.Http.SendAsync(host.Request(HttpMethod.Get, "/api/app/state", "not-a-key"));
        Assert.Equal(HttpStatusCode.Unauthorized, wrongKey.StatusCode);

        // The same key also serves the /api/v2 prefix.
        await host.SendJsonAsync(HttpMethod.Get, "/api/v2/app/state", host.LocalUserKey);

        // Another user's key is a valid key, but App Control only serves the signed-in (here: local) user.
        var otherKey = host.Keys.GetApiKey(Guid.NewGuid());
        using var other = await host.Http.SendAsync(host.Request(HttpMethod.Get, "/api/app/state", otherKey));
        Assert.Equal(HttpStatusCode.Forbidden, other.StatusCode);
        // The key sent so far is the one kept for the local user's id.
        Assert.Equal(host.LocalUserKey, host.Keys.GetApiKey(Account.LOCAL_USER_ID));
        // The keys are kept on this machine: a later run finds them.
        var later = new Norvanex.Services.LocalOrionClientSettings(Core);
        // A new settings object reads the keys afresh, so this lookup does not come from the
        // running program's memory.
        Assert.Equal(Account.LOCAL_USER_ID, later.FindUserIdByApiKey(host.LocalUserKey));

        using var unknown = await host.Http.SendAsync(host.Request(HttpMethod.Get, "/api/nothing-here", host.LocalUserKey));
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        // An unknown API route gives a plain-text 404 rather than a page.
        Assert.Equal("text/plain", unknown.Content.Headers.ContentType?.MediaType);
    }

    [Fact]
    public async Task SwaggerDocumentsBothVersionsWithoutAKey()
    {
        // Sent without a key: the docs are open.
        var v1 = await host.SendJsonAsync(HttpMethod.Get, "/api/v1/docs.json");
        var v2 = await host.SendJsonAsync(HttpMethod.Get, "/api/v2/docs.json");
        Assert.True(v1.GetProperty("paths").TryGetProperty("/api/app/state", out _));
        // v1 lists only the unprefixed paths; v2 lists its /api/v2 ones.
        Assert.False(v1.GetProperty("paths").TryGetProperty("/api/v2/app/state", out _));
        Assert.True(v2.GetProperty("paths").TryGetProperty("/api/v2/app/brain/{brainId}/thought/{thoughtId}/activate", out _));
        // The e2e and file- routes are kept out of the docs.
        Assert.DoesNotContain(v2.GetProperty("paths").EnumerateObject(), p => p.Name.Contains("e2e") || p.Name.Contains("file-"));
        // The description names the port the host is listening on.
        Assert.Contains(host.Http.BaseAddress!.Port.ToString(), v2.GetProperty("info").GetProperty("description").GetString());
        Assert.Contains("swagger", await host.Http.GetStringAsync("/api/index.html"));
        Assert.Contains("background", await host.Http.GetStringAsync("/api/swagger-ui/SwaggerDark.css"));
    }

    [Fact]
    public async Task AppControlOpensBrainsAndActivatesThoughtsOfTheRunningApp()
    {
        // App Control acts through the active tab's page, so that page has to be running first.
        await ShowActiveTabAsync();
        var key = host.LocalUserKey;
        var name = "Travel " + Guid.NewGuid();
        var (brainId, thoughtId) = await BrainWithThoughtAsync(name);
        // A second window, its active tab up too: App Control acts in the focused window alone.
        var windows = host.Services.GetRequiredService<ElectronWindowManager>();
        // The second window opens on /brains.
        var secondId = await windows.CreateNewWindowInternalAsync(null, null, null, null, "/brains");
        var second = Electron.WindowManager.BrowserWindows.Single(w => w.Id == secondId);
        await ShowActiveTabAsync(second);
        // Focus moves to the first window so that App Control targets it and leaves the second
        // untouched.
        First.Focus();
        await host.SendJsonAsync(HttpMethod.Post, $"/api/app/brain/{brainId}/open", key);
        Assert.DoesNotContain(windows.GetWindowTabManager(second.Id)!.Tabs, t => t.BrainId == brainId);
        second.Close();
        // Closing is asynchronous: wait until the tab manager has dropped the window.
        await UntilAsync(() => windows.GetWindowTabManager(second.Id) == null);
        // Focused again before the next call, since App Control acts in the focused window.
        First.Focus();
        // The brain opens in place on the brains list, else in a tab of its own.
        var tab = await ShowActiveTabAsync();
        await host.SendJsonAsync(HttpMethod.Post, $"/api/v2/app/brain/{brainId}/thought/{thoughtId}/activate", key);

        Assert.EndsWith($"/brain/{brainId}/{thoughtId}", tab.Uri);
        // The tab takes the brain's name once its page has shown the brain.
        var state = default(JsonElement);
        // Polls because the name follows only once the page has loaded the brain. .Result blocks
        // inside the poll.
        await UntilAsync(() => (state = host.SendJsonAsync(HttpMethod.Get, "/api/app/state", key).Result).GetProperty("currentBrainName").GetString() == name);
        Assert.Equal(brainId, state.GetProperty("currentBrainId").GetGuid());
        Assert.Equal(name, state.GetProperty("currentBrainName").GetString());
        Assert.Equal(thoughtId, state.GetProperty("activeThoughtId").GetGuid());
        Assert.Equal(name + " idea", state.GetProperty("activeThoughtName").GetString());
        Assert.Contains(state.GetProperty("tabs").EnumerateArray(), t => t.GetProperty("brainId").GetGuid() == brainId && t.GetProperty("isActive").GetBoolean());

        using var missingThought = await host.Http.SendAsync(host.Request(HttpMethod.Post, $"/api/app/brain/{brainId}/thought/{Guid.NewGuid()}/activate", key));
        // An unknown thought in a known brain gives 404.
        Assert.Equal(HttpStatusCode.NotFound, missingThought.StatusCode);

        // Another brain opens in a tab of its own, so closing this brain's tab leaves the window a tab (closing its last tab closes it).
        await host.SendJsonAsync(HttpMethod.Post, $"/api/app/brain/{(await BrainWithThoughtAsync("Other " + Guid.NewGuid())).Brain}/open", key);
        // Brings up the new tab's page so the close can be carried out.
        await ShowActiveTabAsync();
        await host.SendJsonAsync(HttpMethod.Post, $"/api/app/brain/{brainId}/close", key);
        Assert.DoesNotContain((await host.SendJsonAsync(HttpMethod.Get, "/api/app/state", key)).GetProperty("tabs").EnumerateArray(), t => t.GetProperty("brainId").GetGuid() == brainId);
    }

    [Fact]
    public async Task AppControlActivatesAThoughtInTheTabThatHoldsItsBrain()
    {
        var key = host.LocalUserKey;
        var (garden, roses) = await BrainWithThoughtAsync("Garden " + Guid.NewGuid());
        var travel = (await BrainWithThoughtAsync("Travel " + Guid.NewGuid())).Brain;
        First.Focus();
        // Before each open the active tab's page must be running, because each brain opens through
        // it.
        foreach (var brainId in new[] { garden, travel })
        {
            await ShowActiveTabAsync();
            await host.SendJsonAsync(HttpMethod.Post, $"/api/app/brain/{brainId}/open", key);
        }
        // Brings up the tab that was active last (Travel's) before the activate call.
        await ShowActiveTabAsync();

        // With Travel active, Garden's own tab is made active and shows the thought; Travel stays.
        await host.SendJsonAsync(HttpMethod.Post, $"/api/app/brain/{garden}/thought/{roses}/activate", key);
        var state = default(JsonElement);
        await UntilAsync(() => (state = host.SendJsonAsync(HttpMethod.Get, "/api/app/state", key).Result).GetProperty("activeThoughtId").GetGuid() == roses);
        Assert.EndsWith(" idea", state.GetProperty("activeThoughtName").GetString());
        var tabs = state.GetProperty("tabs").EnumerateArray().ToList();
        // Exactly one tab holds Garden and it is the active one; Travel keeps its single tab.
        Assert.True(Assert.Single(tabs, t => t.GetProperty("brainId").GetGuid() == garden).GetProperty("isActive").GetBoolean());
        Assert.Single(tabs, t => t.GetProperty("brainId").GetGuid() == travel);
    }

    [Fact]
    public async Task E2EApiKeepsBrainsThoughtsAndNotesBehindItsKey()
    {
        // The local user key without the e2e flag gives 403 here, not 401.
        using var noKey = await host.Http.SendAsync(host.Request(HttpMethod.Post, "/api/e2e/brain", host.LocalUserKey, new { name = "x" }));
        Assert.Equal(HttpStatusCode.Forbidden, noKey.StatusCode);

        var name = "Garden " + Guid.NewGuid();
        var (brainId, thoughtId) = await BrainWithThoughtAsync(name);
        // The e2e state reports the brain made last.
        Assert.Equal(brainId, (await E2E(HttpMethod.Get, "state")).GetProperty("lastCreatedBrainId").GetGuid());
        var child = (await E2E(HttpMethod.Post, $"brain/{brainId}/thought", new { name = "Roses", sourceThoughtId = thoughtId, linkRelation = 1 })).GetProperty("thoughtId").GetGuid();
        await E2E(HttpMethod.Post, $"brain/{brainId}/thought/{child}/note/append", new { markdown = "Prune in *March*." });
        await E2E(HttpMethod.Post, $"brain/{brainId}/thought/{child}/note/append", new { markdown = "Feed in May." });
        // Appends are joined with "\n" and the markdown is kept as written.
        Assert.Equal("Prune in *March*.\nFeed in May.", (await E2E(HttpMethod.Get, $"brain/{brainId}/thought/{child}/note")).GetProperty("markdown").GetString());

        // The lower-case query finds "*March*", so case is ignored; the first hit is the note,
        // with the child thought as its source.
        var found = (await E2E(HttpMethod.Post, $"brain/{brainId}/search", new { query = "march" })).GetProperty("results");
        Assert.Equal((child, "Note"), (found[0].GetProperty("sourceId").GetGuid(), found[0].GetProperty("entityType").GetString()));
        // Two results for the brain's name; Roses and its note do not contain it.
        Assert.Equal(2, (await E2E(HttpMethod.Post, $"brain/{brainId}/search", new { query = name })).GetProperty("results").GetArrayLength());

        // A brain archive (the brain's folder, zipped) comes back as a new brain with its thoughts and notes.
        var archive = Path.Combine(StartedProgram.Home, brainId + ".brz");
        // A brain's folder is BrainDataDirectory/<user id>/<brain id>.
        ZipFile.CreateFromDirectory(Path.Combine(Core.BrainDataDirectory, Account.LOCAL_USER_ID.ToString(), brainId.ToString()), archive);
        var imported = (await E2E(HttpMethod.Post, "import", new { path = archive })).GetProperty("brainId").GetGuid();
        // An import always gets a new id, even though it comes from a brain that still exists.
        Assert.NotEqual(brainId, imported);
        Assert.Equal("Roses", (await E2E(HttpMethod.Post, $"brain/{imported}/search", new { query = "may" })).GetProperty("results")[0].GetProperty("name").GetString());

        await E2E(HttpMethod.Delete, $"brain/{imported}");
        using var gone = await host.Http.SendAsync(host.Request(HttpMethod.Post, $"/api/e2e/brain/{imported}/search", body: new { query = "may" }, e2e: true));
        // A deleted brain gives 400 rather than 404.
        Assert.Equal(HttpStatusCode.BadRequest, gone.StatusCode);
        using var badThought = await host.Http.SendAsync(host.Request(HttpMethod.Post, $"/api/e2e/brain/{brainId}/thought", body: new { name = "x", sourceThoughtId = Guid.NewGuid() }, e2e: true));
        // An unknown sourceThoughtId gives 400 and no thought is made.
        Assert.Equal(HttpStatusCode.BadRequest, badThought.StatusCode);
    }

    [Fact]
    public async Task PagesAreOnlyForElectronWhileTheApiAnswersAnyClient()
    {
        // No Electron user agent: pages give 403, and the body points to /api.
        using var browser = await host.Http.SendAsync(new HttpRequestMessage(HttpMethod.Get, "/brains"));
        Assert.Equal(HttpStatusCode.Forbidden, browser.StatusCode);
        Assert.Contains("/api", await browser.Content.ReadAsStringAsync());

        var electron = new HttpRequestMessage(HttpMethod.Get, "/brains");
        // Any user agent with an "Electron/" token is let through to pages.
        electron.Headers.UserAgent.ParseAdd("Mozilla/5.0 Electron/38.0.0");
        using var page = await host.Http.SendAsync(electron);
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);

        // The API still answers a client without the Electron user agent, given the key.
        await host.SendJsonAsync(HttpMethod.Get, "/api/app/state", host.LocalUserKey);
    }

    [Fact]
    public async Task McpAnswersInitializeAndListsTheAppControlTools()
    {
        // Without a bearer key /mcp gives 401 before any MCP handling.
        using var noKey = await host.Http.PostAsync("/mcp", new StringContent("{}"));
        Assert.Equal(HttpStatusCode.Unauthorized, noKey.StatusCode);

        var transport = new HttpClientTransport(new HttpClientTransportOptions
        {
            Endpoint = new Uri(host.Http.BaseAddress!, "/mcp"),
            AdditionalHeaders = new Dictionary<string, string> { ["Authorization"] = "Bearer " + host.LocalUserKey }
        });
        await using var client = await McpClient.CreateAsync(transport);
        Assert.Equal("TheBrain Local", client.ServerInfo.Name);
        var tools = await client.ListToolsAsync();
        // Order() sorts the names, so the server may list the tools in any order.
        Assert.Equal(new[] { "activate_thought", "close_brain_tab", "get_app_state", "open_brain" }, tools.Select(t => t.Name).Order());

        // open_brain acts through the active tab, whose page must run first.
        await ShowActiveTabAsync();
        var (brainId, _) = await BrainWithThoughtAsync("Music " + Guid.NewGuid());
        await client.CallToolAsync("open_brain", new Dictionary<string, object?> { ["brainId"] = brainId });
        var state = await client.CallToolAsync("get_app_state");
        // Only checks that the brain id appears somewhere in the serialized content.
        Assert.Contains(brainId.ToString(), JsonSerializer.Serialize(state.Content));
    }

    [Fact]
    public async Task FilesAreServedByteForByteByBothHosts()
    {
        var services = host.Services;
        var file = Path.Combine(Directory.CreateTempSubdirectory("norvanex-files-").FullName, "report.log");
        // 70,000 bytes, over 64 KiB; (byte)(i * 7) wraps mod 256, e.g. i = 37 gives 259, so 3.
        var bytes = Enumerable.Range(0, 70_000).Select(i => (byte)(i * 7)).ToArray();
        File.WriteAllBytes(file, bytes);
        var clientId = services.GetRequiredService<VulcanShared.Model.VulcanClientInfo>().ClientId;
        // The temp id is tied to this client's id.
        var tempId = services.GetRequiredService<TheBrain.Core.FileSystem.FileDownloadManager>()
            .AddDownloadTarget(clientId, new TheBrain.Core.FileSystem.DownloadTarget(file, null));

        var assetServer = services.GetRequiredService<TheBrain.Client.VulcanConfiguration>().ResourcePrefix;
        // The asset server's port is written to System/asset-server-port under the app data
        // folder.
        Assert.Equal(new Uri(assetServer).Port.ToString(), File.ReadAllText(Path.Combine(Core.ApplicationDataDirectory, "System/asset-server-port")));
        // TrimEnd keeps the path from having a double slash; both hosts must return the same
        // bytes.
        foreach (var baseUrl in new[] { assetServer, host.Http.BaseAddress!.ToString().TrimEnd('/') })
        {
            using var shown = await host.Http.SendAsync(StartedProgram.FromElectron($"{baseUrl}/file-display/{tempId}"));
            Assert.Equal(bytes, await shown.Content.ReadAsByteArrayAsync());
            // The type follows the .log name, not the binary content.
            Assert.Equal("text/plain", shown.Content.Headers.ContentType!.MediaType);
        }
        // Downloads carry the file's name and allow any origin.
        using var download = await host.Http.SendAsync(StartedProgram.FromElectron($"{assetServer}/file-download/{tempId}"));
        Assert.Equal("report.log", download.Content.Headers.ContentDisposition!.FileName);
        Assert.Equal("*", download.Headers.GetValues("Access-Control-Allow-Origin").Single());

        // Only the file-download controller is on the asset server, and only for Electron.
        using var browser = await host.Http.GetAsync($"{assetServer}/file-display/{tempId}");
        Assert.Equal(HttpStatusCode.Forbidden, browser.StatusCode);
        using var api = await host.Http.SendAsync(StartedProgram.FromElectron($"{assetServer}/api/app/state"));
        // API routes are not mapped on the asset server, so 404.
        Assert.Equal(HttpStatusCode.NotFound, api.StatusCode);
        using var unknown = await host.Http.SendAsync(StartedProgram.FromElectron($"{assetServer}/file-display/{Guid.NewGuid()}"));
        // An unknown temp id gives 404.
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
    }

    [Fact]
    public async Task IconsComeFromTheirFoldersOnly()
    {
        // Icons written here are served from the program's custom icons folder.
        var icons = host.Services.GetRequiredService<TheBrain.Client.ApplicationFilePathResolver>().ResolveCustomIconsDir();
        Directory.CreateDirectory(Path.Combine(icons, "people"));
        File.WriteAllText(Path.Combine(icons, "people", "ann.svg"), "<svg/>");
        File.WriteAllText(Path.Combine(icons, "star.svg"), "<svg></svg>");
        var baseUrl = host.Http.BaseAddress!.ToString();

        // Files in a category folder go through custom-icons/<category>/; files at the top go
        // through custom-icons-root.
        using var inCategory = await host.Http.SendAsync(StartedProgram.FromElectron(baseUrl + "custom-icons/people/ann.svg"));
        Assert.Equal("<svg/>", await inCategory.Content.ReadAsStringAsync());
        Assert.Equal("image/svg+xml", inCategory.Content.Headers.ContentType!.MediaType);
        using var root = await host.Http.SendAsync(StartedProgram.FromElectron(baseUrl + "custom-icons-root/star.svg"));
        Assert.Equal(HttpStatusCode.OK, root.StatusCode);
        using var hidden = await host.Http.SendAsync(StartedProgram.FromElectron(baseUrl + "custom-icons/people/.ann.svg"));
        Assert.Equal(HttpStatusCode.NotFound, hidden.StatusCode);
        // The favicon route does not serve custom icons.
        using var notAFavicon = await host.Http.SendAsync(StartedProgram.FromElectron(baseUrl + "favicon/star.svg"));
        Assert.Equal(HttpStatusCode.NotFound, notAFavicon.StatusCode);
    }

    [Fact]
    public async Task E2EApiIsOffWithoutItsKeySettingAndUiActionsNeedAWindow()
    {
        // The middleware is built on its own with empty configuration, so no e2e key is set.
        var context = new Microsoft.AspNetCore.Http.DefaultHttpContext();
        context.Request.Path = "/api/e2e/state";
        context.Request.Headers[VulcanShared.Middleware.E2EApiKeyMiddleware.HeaderName] = "anything";
        var reached = false;
        var middleware = new VulcanShared.Middleware.E2EApiKeyMiddleware(_ => { reached = true; return Task.CompletedTask; });
        await middleware.InvokeAsync(context, new Microsoft.Extensions.Configuration.ConfigurationBuilder().Build());
        // Without the key setting the route gives 404 whatever the header holds, and the next
        // handler never runs.
        Assert.Equal((404, false), (context.Response.StatusCode, reached));

        var services = host.Services;
        // A fresh CircuitMessageBus has no window circuits listening, so UI actions find no
        // window.
        var noWindows = new VulcanShared.Services.E2ETestService(new VulcanShared.Services.CircuitMessageBus(), services.GetRequiredService<TheBrain.Client.BrainStore>(),
            services.GetRequiredService<VulcanShared.Services.ShortUseBrainContextCache>(), services.GetRequiredService<VulcanShared.Model.VulcanClientInfo>(),
            services.GetRequiredService<VulcanShared.IAppStateManager>(), services.GetRequiredService<VulcanShared.Services.AccountSwitchService>(),
            services.GetRequiredService<ElectronWindowManager>());
        // Making a brain needs no window; only opening it does.
        var brainId = await noWindows.CreateBrainAsync("Alone " + Guid.NewGuid());
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => noWindows.OpenBrainAsync(brainId));
        Assert.Contains("No window", error.Message);
    }

    [Fact]
    public async Task QuickCaptureAnswersOnlyTheBootTokenShowsItsWindowAndFilesANoteOnceSignedIn()
    {
        // The quick window is an Electron window.
        HttpRequestMessage Quick(HttpMethod method, string path, string? token = null)
        {
            var request = host.Request(method, "/quick-capture/api/" + path);
            request.Headers.UserAgent.ParseAdd("Electron/39");
            request.Headers.Add(QuickCaptureBridge.TokenHeader, token ?? QuickCaptureBridge.BootToken);
            return request;
        }
        // A wrong token gives 403.
        using var refused = await host.Http.SendAsync(Quick(HttpMethod.Get, "boot", token: "guessed"));
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        using var boot = await host.Http.SendAsync(Quick(HttpMethod.Get, "boot"));
        Assert.False(JsonDocument.Parse(await boot.Content.ReadAsStringAsync()).RootElement.GetProperty("signedIn").GetBoolean());

        using (var shown = await host.Http.SendAsync(Quick(HttpMethod.Post, "show")))
            Assert.Equal(HttpStatusCode.NoContent, shown.StatusCode);
        // Exactly one open, visible window must show the capture page, with its token in the
        // query.
        var window = Assert.Single(Electron.WindowManager.BrowserWindows, w => w is { IsClosed: false, IsVisible: true } && w.Url!.StartsWith($"{host.Http.BaseAddress}quick-capture/capture.html?token="));
        // Its page: the capture form, whose script calls these routes.
        var form = await host.Http.GetStringAsync(window.Url);
        Assert.Contains("<textarea id=\"text\"", form);
        Assert.Contains("<input type=\"file\"", form);
        // capture.js is resolved against the form's URL.
        Assert.Contains("api/", await host.Http.GetStringAsync(new Uri(new Uri(window.Url!), "capture.js")));

        // Files are held only for a signed-in account: signed out, the capture refuses them.
        var put = Quick(HttpMethod.Put, $"files/{Guid.NewGuid()}");
        put.Content = new ByteArrayContent("hello"u8.ToArray());
        put.Headers.Add("X-QuickCapture-Name", "a.txt");
        using var added = await host.Http.SendAsync(put);
        // Signed out, a file upload gives 409.
        Assert.Equal(HttpStatusCode.Conflict, added.StatusCode);

        // Signed in through the E2E login (the account server's stand-in takes any name), the note is filed for the account.
        var login = await E2E(HttpMethod.Post, "login", new { username = "bob", password = "pw" });
        // Signs out even when an assertion fails, so the sign-in ends with this test.
        try
        {
            Assert.True(login.GetProperty("success").GetBoolean());
            var note = Quick(HttpMethod.Post, "note");
            note.Content = JsonContent.Create(new { clientNoteId = Guid.NewGuid(), text = "Call Ann" });
            using var sent = await host.Http.SendAsync(note);
            Assert.Equal(HttpStatusCode.OK, sent.StatusCode);
            var id = JsonDocument.Parse(await sent.Content.ReadAsStringAsync()).RootElement.GetProperty("id").GetGuid();
            // "N" writes the Guid as 32 hex digits without hyphens; the note is kept as
            // QuickThoughts/<user>/<note id>/note.json.
            Assert.Contains("Call Ann", File.ReadAllText(Path.Combine(Core.ApplicationDataDirectory, "QuickThoughts", login.GetProperty("userId").GetGuid().ToString("N"), id.ToString("N"), "note.json")));
        }
        finally
        {
            await host.Services.GetRequiredService<VulcanShared.Services.AccountSwitchService>().SignOutAsync((await ElectronWindowManager.GetFocusedWindowAsync()).Id);
        }
    }

    [Fact]
    public async Task CapturedFilesAreHeldForTheirNoteUntilItIsSent()
    {
        // Own user and temp home, apart from the running program's data.
        var (user, home) = (Guid.NewGuid(), Directory.CreateTempSubdirectory("norvanex-capture-").FullName);
        var inbox = new VulcanShared.QuickThoughts.QuickThoughtsInbox(new TheBrain.Core.CoreConfiguration { ApplicationDataDirectory = home });
        // The current user is always user; uploads go to a folder per user.
        var files = new VulcanShared.QuickThoughts.QuickThoughtCaptureFiles(() => user, u => Path.Combine(home, "uploads", u.ToString("N")), inbox);
        var (fileId, noteId, named) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        // A random account id as first argument gives 409; with null the same upload is taken,
        // 200.
        Assert.Equal(409, (await files.AddAsync(Guid.NewGuid(), fileId, noteId, "a note.txt", 5, null, _ => Task.FromResult<Stream>(new MemoryStream("hello"u8.ToArray())), true)).Status);
        Assert.Equal(200, (await files.AddAsync(null, fileId, noteId, "a note.txt", 5, null, _ => Task.FromResult<Stream>(new MemoryStream("hello"u8.ToArray())), true)).Status);
        // Only held files are listed: the unknown id gives no entry.
        Assert.Single((IEnumerable<object>)files.Status(null, [fileId, Guid.NewGuid()], check: true).Body!);
        // A note id other than the one the file was added under gives 404.
        Assert.Equal(404, (await files.SendNoteAsync(null, new(Guid.NewGuid(), "Idea", [fileId]))).Status);

        // A file may have any name, that of the file its state is kept in too.
        Assert.Equal(200, (await files.AddAsync(null, named, noteId, "state.json", 2, null, _ => Task.FromResult<Stream>(new MemoryStream("hi"u8.ToArray())), true)).Status);

        // Sent under the noteId the files were added with, both files move into the inbox note's
        // folder.
        var sent = await files.SendNoteAsync(null, new(noteId, "Idea", [fileId, named]));
        // The body's type is not named here, so its id is read by reflection.
        var id = (Guid)sent.Body!.GetType().GetProperty("id")!.GetValue(sent.Body)!;
        Assert.Equal("hello", File.ReadAllText(Path.Combine(inbox.Root, user.ToString("N"), id.ToString("N"), "a note.txt")));
        Assert.Equal("hi", File.ReadAllText(Path.Combine(inbox.Root, user.ToString("N"), id.ToString("N"), "state.json")));
        // Once sent, the file is no longer held for the note.
        Assert.Empty((IEnumerable<object>)files.Status(null, [fileId], check: false).Body!);
    }
}
