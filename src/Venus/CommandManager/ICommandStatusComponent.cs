namespace Venus.CommandManager;

/// <summary>A component that shows the states of commands (the container behind the native menu).</summary>
public interface ICommandStatusComponent
{
    /// <summary>Called when a command the component registered for changes its state.</summary>
    void CommandStatusChanged();
}
