namespace Deku.Services.Platform;

public interface IMainPage
{
    IPlatformWindow Window { get; }
    event EventHandler? OnWindowActivated;
}
