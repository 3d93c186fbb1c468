namespace Venus.Controls.Menu;

/// <summary>One row of a menu: a command to run, a separator, or a custom fragment named by id.</summary>
public class MenuItem
{
    public string Id { get; set; } = "";
    public string? Text { get; set; }
    public bool IsSeparator { get; set; }
    public bool IsEnabled { get; set; } = true;
    public bool IsChecked { get; set; }
    /// <summary>When set, the menu asks its host for the fragment of this id and renders it in place of the row.</summary>
    public string? CustomRenderFragmentId { get; set; }
    public Func<MenuItem, Task>? Action { get; set; }
}
