namespace Deku.Services;

/// <summary>The content container of a window or tab.</summary>
public interface IDekuContainer
{
    IDekuMainToolbar DekuMainToolbar { get; }
}
