namespace TheBrain.Sys;

/// <summary>The app's strings by id, in the user's language.</summary>
public interface ILocalizer
{
    string this[string id] { get; }
}
