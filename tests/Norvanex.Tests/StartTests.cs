using System.Globalization;
using Deku.Services;
using Deku.Services.Model;
using Deku.Services.Platform;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Norvanex.Services;
using TheBrain.Client;
using TheBrain.Client.Sync;
using TheBrain.Core;
using TheBrain.Sys;
using VulcanShared.Services;
using Xunit;

namespace Norvanex.Tests;

public class StartTests
{
    /// <summary>
    /// A fresh, unique path on each call; the folder is not created.
    /// </summary>
    private static string Scratch() => Path.Combine(Path.GetTempPath(), "norvanex-start-" + Guid.NewGuid());

    [Fact]
    public async Task EveryServiceTheProgramRegistersResolvesInAWindow()
    {
        using var window = await ProgramWindow.OpenAsync();
        // The program's own services; the framework's are the host's business.
        foreach (var type in window.Program.Registrations.Select(d => d.ServiceType).Where(t => t.Assembly == typeof(Program).Assembly).Distinct())
            Assert.All(window.Services.GetServices(type), Assert.NotNull);
        // The test start does not allow the pro features.
        Assert.False(window.Services.GetRequiredService<DekuAllowProProvider>().AllowPro);
    }

    [Fact]
    public void AnUnreadableSettingsFileStartsFromTheDefaults()
    {
        var path = Path.Combine(Scratch(), "core-settings.json");
        // The folder does not exist yet, so a missing file must give the defaults.
        Assert.False(DekuServiceRegistration.ReadSettings<CoreSettings>(path).UseProxy);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A file that is not JSON must also give the defaults rather than throw.
        File.WriteAllText(path, "{ not json");
        Assert.Null(DekuServiceRegistration.ReadSettings<CoreSettings>(path).ProxyAddress);
    }

    [Fact]
    public void CultureGuardPutsANonGregorianCultureOnTheGregorianCalendarOnce()
    {
        // Both the current and the thread-default culture are saved, because either may change;
        // the finally block puts them back for later tests on this thread.
        var (culture, threadDefault) = (CultureInfo.CurrentCulture, CultureInfo.DefaultThreadCurrentCulture);
        try
        {
            CultureInfo.CurrentCulture = new CultureInfo("th-TH");
            Assert.IsType<ThaiBuddhistCalendar>(CultureInfo.CurrentCulture.DateTimeFormat.Calendar);

            // The first call reports a change with a non-null result; the second returns null
            // because the calendar is already Gregorian.
            Assert.NotNull(CultureGuard.NormalizeCalendar());
            Assert.IsType<GregorianCalendar>(CultureInfo.CurrentCulture.DateTimeFormat.Calendar);
            // Only the calendar is swapped; the culture's name and other formats stay.
            Assert.Equal("th-TH", CultureInfo.CurrentCulture.Name);
            // Under the Thai Buddhist calendar, 2024 would be read as a Buddhist-era year, 543
            // ahead of the Gregorian year, giving 1481.
            Assert.Equal(2024, DateTime.Parse("2024-03-01").Year);
            Assert.Null(CultureGuard.NormalizeCalendar());
        }
        finally
        {
            (CultureInfo.CurrentCulture, CultureInfo.DefaultThreadCurrentCulture) = (culture, threadDefault);
        }
    }

    [Fact]
    public void LocalizerReadsTheShippedStringsAndFallsBackToTheKey()
    {
        ILocalizer localizer = new CoreConfigurationLocalizer(new CoreConfiguration());

        Assert.Equal("OK", localizer["Button.OK"]);
        // The argument fills the string's placeholder: 40 gives "40% downloaded".
        Assert.Equal("40% downloaded", localizer.Format("UpdateDialog.DownloadingProgress", 40));
        // An unknown key comes back unchanged, so a missing string shows as its key.
        Assert.Equal("No.Such.Key", localizer["No.Such.Key"]);
        Assert.Equal("OK", Localization.GetText("Button.OK", 0, false));
    }

    [Fact]
    public void AttachmentFolderPausesHoldUntilEveryHandleIsDisposed()
    {
        // Pauses are counted per folder path.
        var pauses = new DekuAttachmentFolderPauses();
        var first = pauses.GetPauseHandle("/brains/a", false);
        var second = pauses.GetPauseHandle("/brains/a", false);
        Assert.True(pauses.IsPaused("/brains/a"));
        Assert.False(pauses.IsPaused("/brains/b"));

        first.Dispose();
        // A second Dispose of the same handle must not release another pause, or the folder would
        // unpause while the second handle still holds it.
        first.Dispose();
        Assert.True(pauses.IsPaused("/brains/a"));
        second.Dispose();
        Assert.False(pauses.IsPaused("/brains/a"));

        // A handle asked for with no path and the flag set pauses every folder, including one
        // never named.
        using (pauses.GetPauseHandle(null, true))
            Assert.True(pauses.IsPaused("/brains/b"));
    }
}

public class StartedProgramTests
{
    [Fact]
    public async Task TheStartedProgramServesItsFirstWindowsPageAndTheAppState()
    {
        var program = await StartedProgram.StartAsync();
        var window = ElectronNET.API.Electron.WindowManager.BrowserWindows.First(w => w.Url != null);
        // Sent with an Electron user agent, since pages answer only Electron.
        using var response = await program.Http.SendAsync(StartedProgram.FromElectron(new Uri(window.Url!).PathAndQuery));
        Assert.Contains("<html", await response.Content.ReadAsStringAsync());
        // The page's script and the app's own scripts are served.
        foreach (var script in new[] { "/_framework/blazor.server.js", "/_content/VulcanShared/js/dist/graphicsBenchmark.js" })
            Assert.Equal(System.Net.HttpStatusCode.OK, (await program.Http.SendAsync(StartedProgram.FromElectron(script))).StatusCode);
        var state = await program.SendJsonAsync(HttpMethod.Get, "/api/app/state", program.LocalUserKey);
        // A fresh HOME has no user logged in.
        Assert.False(state.GetProperty("isLoggedIn").GetBoolean());
    }

    [Fact]
    public async Task TheReadmesStartServesTheFirstWindowAndAnswersTheApiThenStopsCleanly()
    {
        // As `dotnet run --project src` runs the build, in a scratch HOME; the port is the one its selector finds free.
        var home = Directory.CreateTempSubdirectory("norvanex-run-").FullName;
        var appData = Path.Combine(home, "WelreLioDev", "AppData");
        // The key is read from the same data folder the child process will use, so the bearer sent
        // below is one the child accepts.
        var key = new LocalOrionClientSettings(new CoreConfiguration { ApplicationDataDirectory = appData }).GetApiKey(TheBrain.Client.Model.Account.LOCAL_USER_ID);
        var start = new System.Diagnostics.ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Norvanex.dll")) { RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["HOME"] = home;
        start.Environment["ASPNETCORE_ENVIRONMENT"] = "Development"; // the launch profile `dotnet run` takes
        using var process = System.Diagnostics.Process.Start(start)!;
        // Stderr is drained so the child never blocks on a full pipe.
        _ = process.StandardError.ReadToEndAsync();
        string? line, url = null;
        // Each line is awaited for at most 60 s; if output ends before the listening line, url
        // stays null and the IsType check fails.
        while (url == null && (line = await process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60))) != null)
            if (line.Contains("Blazor Server listening on: ")) url = line[(line.IndexOf("http"))..].Trim();
        // Stdout keeps being drained once the URL is known, for the same reason as stderr.
        _ = process.StandardOutput.ReadToEndAsync();
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri(Assert.IsType<string>(url)) };
            Assert.Contains("<html", await (await http.SendAsync(StartedProgram.FromElectron("/"))).Content.ReadAsStringAsync());
            var state = new HttpRequestMessage(HttpMethod.Get, "/api/app/state");
            state.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", key);
            Assert.Equal(System.Net.HttpStatusCode.OK, (await http.SendAsync(state)).StatusCode);
        }
        finally
        {
            // SIGTERM lets the host run its own shutdown; it is sent in the finally block so a
            // failed assertion does not leave the child running.
            System.Diagnostics.Process.Start("kill", $"-TERM {process.Id}")!.WaitForExit();
        }
        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(0, process.ExitCode);
        // The log line is written only by the program's exit path, which shows the stop ran the
        // whole sequence.
        Assert.Contains("EXITING THEBRAIN", File.ReadAllText(Path.Combine(appData, "Logs", "Output.log")));
    }
}

