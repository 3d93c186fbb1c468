namespace TheBrain.Client;

/// <summary>A rectangle of a page (CSS pixels) with the page's viewport size: where a dialog window grows from or shrinks into.</summary>
public record WindowPageAnchor(double X, double Y, double Width, double Height, double ViewportWidth, double ViewportHeight);

/// <summary>How a dialog window relates to the window that owns it.</summary>
public enum WindowOwnerRelation
{
    Independent,
    Sheet,
    Alert,
    Palette
}
