using Bunit;
using Deku.Services;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Norvanex.Services;
using TheBrain.Client.KillSwitch;
using TheBrain.Client.UpdateChannels;
using TheBrain.Core;
using TheBrain.Core.KillSwitch;
using TheBrain.Core.UpdateChannels;
using Xunit;

namespace Norvanex.Tests;

public class StartupRuleTests
{
    private static CoreConfiguration ScratchConfiguration(string? killSwitchJson = null)
    {
        // A fresh data folder per call, so cached rules never leak between tests.
        var config = new CoreConfiguration { ApplicationDataDirectory = Path.Combine(Path.GetTempPath(), "norvanex-startup-" + Guid.NewGuid()) };
        Directory.CreateDirectory(Path.Combine(config.ApplicationDataDirectory, "System"));
        // The file in System stands as the cached kill-switch rules.
        if (killSwitchJson != null) File.WriteAllText(Path.Combine(config.ApplicationDataDirectory, "System", "kill-switch.json"), killSwitchJson);
        return config;
    }

    [Fact]
    public async Task TheStartedProgramHoldsItsDataAndASecondBackendOnItIsRefused()
    {
        var program = await StartedProgram.StartAsync();
        var startup = program.Services.GetRequiredService<ElectronStartup>();
        Assert.True(startup.IsStartedSuccessfully && startup.IsStartupFinished && !startup.NeedsHelpToStart);
        var config = program.Services.GetRequiredService<CoreConfiguration>();
        // The running marker shows the program holds its data folder.
        Assert.True(File.Exists(Path.Combine(config.ApplicationDataDirectory, "System", "running")));

        var platform = program.Services.GetRequiredService<BackendPlatformInfo>();
        // A second startup on the same data folder and platform as the running program.
        var second = new ElectronStartup(new DekuStartup(config, platform), platform, null!, null!,
            program.Services.GetRequiredService<KillSwitchClientService>(), program.Services.GetRequiredService<ChannelAccessClientService>(), new ChannelSignInGate());
        var finished = new TaskCompletionSource();
        second.OnStartupFinished += (_, _) => finished.TrySetResult();
        Assert.False(await second.StartAsync());
        // OnStartupFinished is raised even when the start is refused.
        await finished.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(second.AnotherInstanceIsRunning && second.NeedsHelpToStart && !second.IsStartedSuccessfully);
        Assert.False(await second.StartAsync()); // still blocked while the program runs
        using var page = new BunitContext();
        page.Services.AddSingleton(second);
        // The control reads its reason from the ElectronStartup singleton.
        Assert.Contains("already running", page.Render<VulcanShared.Controls.NotStartedControl>().Find(".reason").TextContent);
    }

    [Fact]
    public async Task TheFirstStartsAgreementIsAcceptedInItsDialogAndKeptSoTheNextStartDoesNotAsk()
    {
        var program = await StartedProgram.StartAsync(); // its first window's tab asked, and Accept was clicked in the dialog
        var kept = new DesktopSettings(DesktopSettings.FilePath(program.Services.GetRequiredService<CoreConfiguration>()));
        Assert.Equal(VulcanShared.Model.EulaVersions.Current, kept.EulaAcceptedVersion);

        // The dialog throws if shown: the kept version must let the checks complete without
        // asking.
        var next = new StartupChecksService(kept) { ShowEulaDialogAsync = () => throw new InvalidOperationException("asked again") };
        await next.PerformStartupChecksAsync();
        Assert.True(next.HasCompleted);
    }

    [Fact]
    public async Task KillSwitchBlocksTheVersionsOfACachedRuleAndAFailedFetchKeepsIt()
    {
        var platform = new BackendPlatformInfo { ApplicationVersion = new Version(15, 2, 0) };
        // 15.2.0 is past the first rule's 15.1.9 but inside the second's 15.2–15.2 range, so the
        // second rule's message matches.
        var rules = new[] { new KillSwitchRule { MinVersion = "15.0", MaxVersion = "15.1.9" }, new KillSwitchRule { MinVersion = "15.2", MaxVersion = "15.2", Message = "retired" } };
        var service = new KillSwitchClientService(platform, ScratchConfiguration(JsonConvert.SerializeObject(rules)));

        Assert.Equal("retired", service.EvaluateFromCache().MatchedRule?.Message);
        // The fetch fails here, and the cached rules must still block afterwards.
        await Assert.ThrowsAsync<HttpRequestException>(() => service.FetchEvaluateAndCacheAsync(false));
        Assert.True(service.EvaluateFromCache().IsBlocked);

        // 15.3 lies beyond both ranges.
        platform.ApplicationVersion = new Version(15, 3);
        Assert.False(service.EvaluateFromCache().IsBlocked);
        Assert.False(new KillSwitchClientService(platform, ScratchConfiguration()).EvaluateFromCache().IsBlocked);
        // No rules file and an unreadable rules file both leave the start unblocked.
        Assert.False(new KillSwitchClientService(platform, ScratchConfiguration("{not json")).EvaluateFromCache().IsBlocked);
    }

    [Fact]
    public async Task ChannelAccessOpensStableAndGrantedChannelsOnly()
    {
        Assert.False(ChannelAccessDecision.Evaluate(null, "stable").IsBlocked);
        var ungranted = ChannelAccessDecision.Evaluate(null, "beta");
        Assert.True(ungranted.IsBlocked && ungranted.RequiresSignIn);
        // Channel names match regardless of case: "Beta" finds "beta".
        Assert.False(ChannelAccessDecision.Evaluate(new Dictionary<string, bool> { ["beta"] = true }, "Beta").IsBlocked);
        var closed = ChannelAccessDecision.Evaluate(new Dictionary<string, bool> { ["beta"] = false }, "beta");
        // A channel explicitly set to false stays blocked, and signing in is not offered.
        Assert.True(closed.IsBlocked && !closed.RequiresSignIn);

        var service = new ChannelAccessClientService(ScratchConfiguration());
        var fetched = await service.FetchEvaluateAndCacheAsync();
        // The fetch writes the cache, so evaluating the cache afterwards gives the same answer.
        Assert.Equal(service.EvaluateFromCache().IsBlocked, fetched.IsBlocked);
        Assert.Equal(service.ActiveChannel, fetched.Channel);
    }
}
