using Deku;
using Deku.Services;
using Deku.Services.Backup;
using Deku.Services.Platform;
using ElectronNET.API;
using ElectronNET.API.Entities;
using TheBrain.Client;
using TheBrain.Client.KillSwitch;
using TheBrain.Client.UpdateChannels;
using TheBrain.Core;
using TheBrain.Core.KillSwitch;
using TheBrain.Core.Model;
using TheBrain.Core.UpdateChannels;
using TheBrain.Sys.Logging;

namespace Norvanex.Services;

/// <summary>
/// The startup for an Electron application.
/// </summary>
public class ElectronStartup : IAppStartup
{
    private static readonly ILogger logger = LogManager.GetLogger("Norvanex.Services.ElectronStartup");
    private static readonly TimeSpan PendingWriteTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan UnexpectedStopExitBudget = TimeSpan.FromSeconds(8);
    private readonly DekuStartup _dekuStartup;
    private readonly BackendPlatformInfo _backendPlatformInfo;
    private readonly DekuStateManager _dekuStateManager;
    private readonly IPersistentApplicationState _persistentApplicationState;
    private readonly KillSwitchClientService _killSwitchClientService;
    private readonly ChannelAccessClientService _channelAccessClientService;
    private readonly ChannelSignInGate _channelSignInGate;
    private bool _exitStarted;
    private bool _stoppedAtNotStartedPage;
    private KillSwitchDecision _killSwitchDecision;
    private bool _killSwitchEvaluated;
    private ChannelAccessDecision _channelDecision;

    /// <summary>
    /// True if the app was running during the last session.
    /// </summary>
    public bool ApplicationWasRunning => _dekuStartup.ApplicationWasRunning;
    /// <inheritdoc/>
    public bool ApplicationPreviouslySurvivedMinimalTime => _dekuStartup.ApplicationPreviouslySurvivedMinimalTime;

    /// <inheritdoc/>
    public event EventHandler OnStartupFinished;
    /// <inheritdoc/>
    public bool IsStartupFinished { get; private set; }
    /// <inheritdoc/>
    public bool IsStartedSuccessfully { get; private set; }
    /// <inheritdoc/>
    public Exception StartupException { get; set; } = null;
    /// <inheritdoc/>
    public bool StartupFailed => StartupException != null;
    /// <inheritdoc/>
    public bool AnotherInstanceIsRunning { get; private set; } = false;
    /// <inheritdoc/>
    public bool AppIsExpired => BetaReleaseHelper.AppIsExpired;
    /// <inheritdoc/>
    public bool NeedsHelpToStart => AnotherInstanceIsRunning || AppIsExpired || IsVersionBlocked || IsChannelBlocked;
    /// <inheritdoc/>
    public bool IsInitializingLocalizationForNotStartedControl { get; private set; }

    /// <summary>
    /// The cached kill switch decision, evaluated once from the cache on first access.
    /// </summary>
    private KillSwitchDecision KillSwitchDecision
    {
        get
        {
            if (!_killSwitchEvaluated)
            {
                _killSwitchDecision = _killSwitchClientService.EvaluateFromCache();
                _killSwitchEvaluated = true;
            }

            return _killSwitchDecision;
        }
    }

    /// <summary>
    /// True if a kill switch rule blocks this version from running.
    /// </summary>
    public bool IsVersionBlocked => KillSwitchDecision.IsBlocked;
    /// <summary>
    /// The kill switch rule that blocked this version, or null if the version is not blocked.
    /// </summary>
    public KillSwitchRule BlockedRule => KillSwitchDecision.MatchedRule;

    /// <summary>
    /// The cached channel access decision, evaluated once from the cache on first access.
    /// </summary>
    public ChannelAccessDecision ChannelDecision => _channelDecision ??= _channelAccessClientService.EvaluateFromCache();

    /// <summary>
    /// True if the user's active channel is blocked and signing in does not lift the block.
    /// </summary>
    public bool IsChannelBlocked => ChannelDecision.IsBlocked && !ChannelDecision.RequiresSignIn;

    /// <summary>
    /// Fetches a fresh channel access object, then re-checks whether the
    /// active channel is still blocked.
    /// </summary>
    /// <returns>True if the channel is still blocked after the recheck.</returns>
    public async Task<bool> RecheckChannelBlockAsync()
    {
        _channelDecision = await _channelAccessClientService.FetchEvaluateAndCacheAsync();
        return IsChannelBlocked;
    }

    /// <inheritdoc/>
    public Task PrepareForUpdateAsync() => _dekuStartup.PrepareForUpdateAsync();

    /// <summary>
    /// Fetches a fresh kill switch object, then re-checks whether this
    /// version is still blocked.
    /// </summary>
    /// <returns>True if this version is still blocked after the recheck.</returns>
    public async Task<bool> RecheckVersionBlockAsync()
    {
        try
        {
            await _killSwitchClientService.FetchEvaluateAndCacheAsync(false);
        }
        catch
        {
            // Fetch failures are ignored; the cached decision is used instead.
        }

        _killSwitchDecision = _killSwitchClientService.EvaluateFromCache();
        _killSwitchEvaluated = true;
        return _killSwitchDecision?.IsBlocked ?? false;
    }

    /// <inheritdoc/>
    public double StartupProgress => _dekuStartup.StartupProgress;
    
    /// <summary>
    /// Creates a new instance of the <see cref="ElectronStartup"/> class.
    /// </summary>
    /// <param name="dekuStartup">The base <see cref="DekuStartup"/> class.</param>
    /// <param name="backendPlatformInfo">The <see cref="BackendPlatformInfo"/>.</param>
    /// <param name="dekuStateManager">The <see cref="DekuStateManager"/>.</param>
    /// <param name="persistentApplicationState">The <see cref="ElectronPersistentApplicationState" />.</param>
    /// <param name="killSwitchClientService">The kill switch client, used for the blocked version check and page.</param>
    /// <param name="channelAccessClientService">The channel access client, used for the blocked channel check and page.</param>
    /// <param name="channelSignInGate">Holds the app to sign-in while its channel waits for a signed-in account.</param>
    public ElectronStartup(DekuStartup dekuStartup, BackendPlatformInfo backendPlatformInfo, DekuStateManager dekuStateManager, IPersistentApplicationState persistentApplicationState, KillSwitchClientService killSwitchClientService, ChannelAccessClientService channelAccessClientService, ChannelSignInGate channelSignInGate)
    {
        _dekuStartup = dekuStartup;
        _backendPlatformInfo = backendPlatformInfo;
        _dekuStateManager = dekuStateManager;
        _persistentApplicationState = persistentApplicationState;
        _killSwitchClientService = killSwitchClientService;
        _channelAccessClientService = channelAccessClientService;
        _channelSignInGate = channelSignInGate;
    }

    /// <summary>
    /// Starts the application within Electron.
    /// </summary>
    /// <returns>True if everything is successfully started.</returns>
    /// <exception cref="Exception">When something goes wrong.</exception>
    public async Task<bool> StartAsync()
    { 
        var sw = System.Diagnostics.Stopwatch.StartNew();
        if (IsStartedSuccessfully)
        {
            throw new Exception("Already started");
        }

        if (_stoppedAtNotStartedPage)
        {
            bool relaunching = await RelaunchToStartAsync();
            return relaunching;
        }
        
        try
        {
            AnotherInstanceIsRunning = !await _dekuStartup.InitializeSearchAsync();

            if (NeedsHelpToStart)
            {
                logger.Warn(LogMessage.Create($"Not starting. AnotherInstanceIsRunning: {AnotherInstanceIsRunning}, AppIsExpired: {AppIsExpired}, IsVersionBlocked: {IsVersionBlocked}, IsChannelBlocked: {IsChannelBlocked}"));
                _stoppedAtNotStartedPage = true;

                // Discard any state a previous run persisted but left un-restored,
                // so it can't leak into the not-started page.
                if (_persistentApplicationState is ElectronPersistentApplicationState electronPersistentState)
                {
                    electronPersistentState.ClearAllPendingRestoreState();
                    // Disable persistence on the not-started page.
                    electronPersistentState.DisablePersistence();
                }

                IsInitializingLocalizationForNotStartedControl = true;

                Task.Run(async () =>
                {
                    await Localization.InitializeAsync(_backendPlatformInfo, LanguageSelection.English);
                    logger.Info(LogMessage.Create($"Localization Initialized: {sw.ElapsedMilliseconds}ms"));

                    IsInitializingLocalizationForNotStartedControl = false;
                    IsStartupFinished = true;
                    OnStartupFinished?.Invoke(this, EventArgs.Empty);
                });
                return false;
            }

            _channelSignInGate.IsSignInOnly = ChannelDecision.RequiresSignIn;
            await _dekuStartup.InitializeAsync(typeof(DekuInteractionManager).Assembly);

            IsStartedSuccessfully = true;
            IsStartupFinished = true;
            OnStartupFinished?.Invoke(this, EventArgs.Empty);
            logger.Info(LogMessage.Create($"Startup completed in {sw.ElapsedMilliseconds}ms"));
            logger.Info(LogMessage.Create("================================================================"));
            logger.Info(LogMessage.Create("THEBRAIN NORVANEX STARTUP COMPLETE."));
            logger.Info(LogMessage.Create("================================================================"));

            return true;
        }
        catch (Exception e)
        {
            logger.Error(LogMessage.Create($"Something went wrong during startup. \nException: {e}"));
            StartupException = e;
            IsStartupFinished = true;
            OnStartupFinished?.Invoke(this, EventArgs.Empty);
            throw;
        }
    }

    private async Task<bool> RelaunchToStartAsync()
    {
        if (AnotherInstanceIsRunning)
        {
            AnotherInstanceIsRunning = !await _dekuStartup.InitializeSearchAsync();
        }

        if (NeedsHelpToStart)
        {
            logger.Warn(LogMessage.Create($"Still not starting. AnotherInstanceIsRunning: {AnotherInstanceIsRunning}, AppIsExpired: {AppIsExpired}, IsVersionBlocked: {IsVersionBlocked}"));
            return false;
        }

        logger.Info(LogMessage.Create("Nothing blocks startup any longer, so the app relaunches to start"));
        Electron.App.Relaunch();
        Electron.App.Quit();

        return true;
    }

    /// <summary>
    /// Handles the host stopping without an app exit, so the exit sequence still runs
    /// and the Electron process still closes instead of being left running.
    /// </summary>
    public void OnHostStoppingUnexpectedly()
    {
        if (_exitStarted || ElectronShutdownGuard.IsAppQuitting)
        {
            // The exit sequence is already handling the stop.
            return;
        }

        logger.Error(LogMessage.Create("Host is stopping without an app exit (Electron bridge lost or process signalled) - running the exit sequence, then closing Electron"));
        ElectronShutdownGuard.SetAppQuitting();
        ElectronShutdownGuard.SetElectronUnavailable();

        if (IsStartedSuccessfully)
        {
            try
            {
                if (!ExitApplicationAsync(false, false).Wait(UnexpectedStopExitBudget))
                {
                    logger.Warn(LogMessage.Create($"Exit sequence did not finish within {UnexpectedStopExitBudget.TotalSeconds}s"));
                }
            }
            catch (Exception e)
            {
                logger.Warn(LogMessage.Create($"Exit sequence failed during unexpected host stop: {e}"));
            }
        }

        ElectronShutdownGuard.ExitElectronForBackendShutdown("the backend is stopping without an app exit");
    }

    /// <summary>
    /// Exits the NORVANEX application.
    /// </summary>
    /// <param name="isNormalExit">If true, the app was exited for normal reasons.</param>
    /// <param name="writeMetaData">If true, meta-data should be written.</param>
    /// <returns>True if the application has succesfully exited.</returns>
    public async Task<bool> ExitApplicationAsync(bool isNormalExit, bool writeMetaData)
    {
        if (_exitStarted)
        {
            return true;
        }

        _exitStarted = true;

        // Once exit is initiated, the process must close. If anything below blocks
        // or hangs, force the process pair to exit after 10s.
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(10));
            await ElectronShutdownGuard.ForceExitProcessPairAsync("process still alive 10s after exit started");
        });

        // Flush pending writes from the client
        try
        {
            var flushResult = await PendingWriteTracker.Default.FlushAndWaitAsync(PendingWriteTimeout);
            if (flushResult.Completed)
            {
                logger.Info(LogMessage.Create($"Pending writes settled before exit ({flushResult})"));
            }
            else
            {
                logger.Warn(LogMessage.Create($"Exiting with writes still pending after {PendingWriteTimeout.TotalSeconds}s: {flushResult}"));
            }
        }
        catch (Exception flushEx)
        {
            logger.Warn(LogMessage.Create($"Failed waiting for pending writes on exit: {flushEx.Message}"));
        }

        // Flush settings to ensure they're persisted
        try
        {
            await _dekuStateManager.AppStateSettings.FlushAsync();
        }
        catch (Exception settingsEx)
        {
            logger.Warn(LogMessage.Create($"Failed to flush settings on exit: {settingsEx.Message}"));
        }

        await _dekuStartup.PrepareForExitAsync(isNormalExit, writeMetaData);
        logger.Info(LogMessage.Create("================================================================"));
        logger.Info(LogMessage.Create("EXITING THEBRAIN"));
        logger.Info(LogMessage.Create("================================================================"));

        return true;
    }
}
