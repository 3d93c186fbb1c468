// Stand-in for ElectronNET.API.Entities.MenuItem, MenuType and MenuRole: native menu entries.
namespace ElectronNET.API.Entities;

public class MenuItem
{
    public string? Label { get; set; }
    public MenuType Type { get; set; }
    public MenuRole Role { get; set; }
    public Action? Click { get; set; }
    public bool Enabled { get; set; } = true;
    public bool Visible { get; set; } = true;
    public bool Checked { get; set; }
    public string? Accelerator { get; set; }
    public bool RegisterAccelerator { get; set; } = true;
    public string? Icon { get; set; }
    public string? ToolTip { get; set; }
    public MenuItem[]? Submenu { get; set; }
}

public enum MenuType
{
    normal,
    separator,
    submenu,
    checkbox,
    radio,
}

public enum MenuRole
{
    none,
    services,
    hide,
    hideOthers,
    unhide,
    cut,
    copy,
    paste,
    selectall,
    minimize,
    zoom,
    front,
    help,
}
