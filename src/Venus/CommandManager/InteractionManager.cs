namespace Venus.CommandManager;

/// <summary>Base of the per-page interaction managers: the circuit's services.</summary>
public class InteractionManager
{
    /// <summary>
    /// Derived managers reach the circuit's services through ServiceProvider, which is set only
    /// here.
    /// </summary>
    public InteractionManager(IServiceProvider serviceProvider) => ServiceProvider = serviceProvider;

    public IServiceProvider ServiceProvider { get; }
}
