namespace Deku.Services.Platform;

public interface IPlatformWindow
{
    Guid Id { get; }
    event EventHandler? Activated;
    event EventHandler? Deactivated;
}
