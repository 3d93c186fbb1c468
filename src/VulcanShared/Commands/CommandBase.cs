using Venus.CommandLine;
using VulcanShared.Services;

namespace VulcanShared.Commands;

/// <summary>A command of the app: its title and state for the current interaction, and what it does.</summary>
public abstract class CommandBase
{
    protected CommandBase(VulcanInteractionManager interactionManager) => InteractionManager = interactionManager;

    protected VulcanInteractionManager InteractionManager { get; }

    public virtual string Title() => GetType().Name.Replace("Command", "");
    public virtual bool CanExecute() => true;
    public virtual bool IsChecked() => false;
    public virtual bool IsVisible() => true;

    protected abstract Task ExecuteAsync();

    public bool CanExecuteCommand(CommandContext context, bool userInitiated) => IsVisible();

    public (bool Disabled, bool IsHidden, bool? Checked) GetCommandStatusNow(bool userInitiated) => (!CanExecute(), !IsVisible(), IsChecked());

    /// <summary>Runs the command when it can run now.</summary>
    public void VerifyAndExecute() => _ = VerifyAndExecuteAsync();

    /// <summary>Runs the command when it can run now; whether it ran.</summary>
    public virtual async Task<bool> VerifyAndExecuteAsync()
    {
        if (!CanExecute()) return false;
        await ExecuteAsync();
        return true;
    }
}
