namespace TheBrain.Sys;

/// <summary>The app's strings by id, in the user's language.</summary>
public interface ILocalizer
{
    string this[string id] { get; }

    /// <summary>The string of an id with its {0}... placeholders filled.</summary>
    string Format(string id, params object[] args) => string.Format(this[id], args);
}
