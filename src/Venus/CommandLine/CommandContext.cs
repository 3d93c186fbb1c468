using VulcanShared.Services;

namespace Venus.CommandLine;

/// <summary>The interaction a command is checked or run in.</summary>
public class CommandContext
{
    public CommandContext(VulcanInteractionManager interactionManager) => InteractionManager = interactionManager;

    public VulcanInteractionManager InteractionManager { get; }
}
