namespace Venus.Controls;

/// <summary>Placement of a pop-up window (hint) relative to its anchor point.</summary>
public static class PopupWindow
{
    public enum Position { Up, Down, Left, Right }
}
