// Stand-in for ElectronNET.API.Entities' OpenDialogOptions, OpenDialogProperty and FileFilter: file dialog requests.
namespace ElectronNET.API.Entities;

public class OpenDialogOptions
{
    public string? Title { get; set; }
    public string? DefaultPath { get; set; }
    public OpenDialogProperty[]? Properties { get; set; }
    public FileFilter[]? Filters { get; set; }
}

public enum OpenDialogProperty
{
    openFile,
    openDirectory,
    multiSelections,
}

public class FileFilter
{
    public string? Name { get; set; }
    public string[]? Extensions { get; set; }
}
