using VulcanShared.Services;

namespace VulcanShared.Commands;

/// <summary>A command whose state is worked out asynchronously (it reads the brain).</summary>
public abstract class VulcanCommandBaseFullyAsync : CommandBase
{
    protected VulcanCommandBaseFullyAsync(VulcanInteractionManager interactionManager) : base(interactionManager) { }

    public virtual Task<string> TitleAsync() => Task.FromResult(Title());
    public virtual Task<bool> CanExecuteAsync() => Task.FromResult(CanExecute());
    public virtual Task<bool> IsCheckedAsync() => Task.FromResult(IsChecked());
    public virtual Task<bool> IsVisibleAsync() => Task.FromResult(IsVisible());

    public override async Task<bool> VerifyAndExecuteAsync()
    {
        if (!await CanExecuteAsync()) return false;
        await ExecuteAsync();
        return true;
    }
}
