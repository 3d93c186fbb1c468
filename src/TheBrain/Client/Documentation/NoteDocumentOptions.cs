namespace TheBrain.Client.Documentation;

/// <summary>Where a document's links to thoughts point: the web client's address, or else the brain link host.</summary>
public sealed class NoteDocumentOptions
{
    public string? FrontEndBaseUrl { get; set; }
    public string? RemoteHost { get; set; }
}
