namespace Deku.Services;

/// <summary>Finds the content container of the current circuit.</summary>
public interface IDekuContainerLocator
{
    IDekuContainer Current { get; }
    void SetCurrent(IDekuContainer container);
    void Remove(IDekuContainer container);
}
