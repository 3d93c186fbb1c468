namespace Venus.Model;

/// <summary>Where page numbers are drawn on an exported PDF page.</summary>
public enum PageNumberLocation
{
    None,
    BottomCenter,
    BottomRight,
    BottomOutside,
    TopCenter,
    TopOutside
}
