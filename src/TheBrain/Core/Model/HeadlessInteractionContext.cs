namespace TheBrain.Core.Model;

/// <summary>An interaction context with no page of its own: its navigations go to where it acts.</summary>
public abstract class HeadlessInteractionContext
{
    public abstract void NavigateTo(string url);
}
