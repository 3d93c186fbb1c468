namespace TheBrain.Core;

/// <summary>The app's start-up state, as the pages see it.</summary>
public interface IAppStartup
{
    event EventHandler OnStartupFinished;
    bool ApplicationPreviouslySurvivedMinimalTime { get; }
    bool IsStartupFinished { get; }
    bool IsStartedSuccessfully { get; }
    Exception StartupException { get; set; }
    bool StartupFailed { get; }
    bool AnotherInstanceIsRunning { get; }
    bool AppIsExpired { get; }
    bool NeedsHelpToStart { get; }
    bool IsInitializingLocalizationForNotStartedControl { get; }
    double StartupProgress { get; }
    Task PrepareForUpdateAsync();
}
