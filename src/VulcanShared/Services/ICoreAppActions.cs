using TheBrain.Sys;

namespace VulcanShared.Services;

/// <summary>App actions (open a brain, activate a thought, BrainBox, close a tab...) that the host page carries out.</summary>
public interface ICoreAppActions
{
    Func<NavigateToBrainEventArgs, Task>? OnNavigateToBrain { get; set; }
    Func<Guid, Guid, Task>? OnActivateThought { get; set; }
    Func<string, Task>? OnOpenBrainLink { get; set; }
    Func<Guid, Task>? OnCloseTab { get; set; }
    Func<Task>? OnExecuteBrainBoxCommand { get; set; }
    Func<Task>? OnExecuteQuickThoughtsCommand { get; set; }
    Func<string, Task>? OnStartGuidedModule { get; set; }

    Task OpenBrainAsync(Guid brainId);
    Task ActivateThoughtAsync(Guid brainId, Guid thoughtId);
    Task CloseTabAsync(Guid tabId);
    Task ExecuteBrainBoxCommandAsync();
    Task ExecuteQuickThoughtsCommandAsync();
}

/// <summary>Runs the app actions through the handlers the host page set; an action with no handler does nothing.</summary>
public class CoreAppActions : ICoreAppActions
{
    public Func<NavigateToBrainEventArgs, Task>? OnNavigateToBrain { get; set; }
    public Func<Guid, Guid, Task>? OnActivateThought { get; set; }
    public Func<string, Task>? OnOpenBrainLink { get; set; }
    public Func<Guid, Task>? OnCloseTab { get; set; }
    public Func<Task>? OnExecuteBrainBoxCommand { get; set; }
    public Func<Task>? OnExecuteQuickThoughtsCommand { get; set; }
    public Func<string, Task>? OnStartGuidedModule { get; set; }

    public Task OpenBrainAsync(Guid brainId) =>
        OnNavigateToBrain?.Invoke(new NavigateToBrainEventArgs { Route = Utils.GetBrainRoute(brainId) }) ?? Task.CompletedTask;
    public Task ActivateThoughtAsync(Guid brainId, Guid thoughtId) => OnActivateThought?.Invoke(brainId, thoughtId) ?? Task.CompletedTask;
    public Task CloseTabAsync(Guid tabId) => OnCloseTab?.Invoke(tabId) ?? Task.CompletedTask;
    public Task ExecuteBrainBoxCommandAsync() => OnExecuteBrainBoxCommand?.Invoke() ?? Task.CompletedTask;
    public Task ExecuteQuickThoughtsCommandAsync() => OnExecuteQuickThoughtsCommand?.Invoke() ?? Task.CompletedTask;
}
