namespace Venus.Model;

public enum WebEmbedFindEventType
{
    FindRequested,
    FindResultChanged,
    FindDismissed
}
