namespace Deku.Services;

/// <summary>Hands the current circuit the tab manager of its window.</summary>
public interface IWindowTabManagerAccessor
{
    IWindowTabManager WindowTabManager { get; }
    void SetWindowTabManager(IWindowTabManager windowTabManager);
}
