// Stand-in for ElectronNET.API.Entities' NotificationOptions, PrinterInfo and LoginSettings.
namespace ElectronNET.API.Entities;

public class NotificationOptions(string title, string body)
{
    public string Title { get; set; } = title;
    public string Body { get; set; } = body;
    public Action? OnClick { get; set; }
    public bool Silent { get; set; }
}

public class PrinterInfo
{
    public string? Name { get; set; }
    public string? DisplayName { get; set; }
    public bool IsDefault { get; set; }
}

public class LoginSettings
{
    public bool OpenAtLogin { get; set; }
    public bool OpenAsHidden { get; set; }
    public string[]? Args { get; set; }
}
