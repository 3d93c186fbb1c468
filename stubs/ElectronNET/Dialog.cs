// Stand-in for ElectronNET.API.Dialog: no person answers here, so dialogs answer what a test queued, else cancelled.
using System.Collections.Concurrent;
using ElectronNET.API.Entities;

namespace ElectronNET.API;

public class Dialog
{
    private static readonly ConcurrentQueue<string[]> _openAnswers = new();
    private static readonly ConcurrentQueue<string> _saveAnswers = new();

    /// <summary>Queues the paths that the next open dialog answers.</summary>
    public static void QueueOpenDialogAnswer(params string[] paths) => _openAnswers.Enqueue(paths);

    /// <summary>Queues the path that the next save dialog answers.</summary>
    public static void QueueSaveDialogAnswer(string path) => _saveAnswers.Enqueue(path);

    public Task<string[]> ShowOpenDialogAsync(BrowserWindow? browserWindow, OpenDialogOptions options) =>
        Task.FromResult(_openAnswers.TryDequeue(out var paths) ? paths : Array.Empty<string>());

    public Task<string> ShowSaveDialogAsync(BrowserWindow? browserWindow, SaveDialogOptions options) =>
        Task.FromResult(_saveAnswers.TryDequeue(out var path) ? path : string.Empty);
}

public class SaveDialogOptions
{
    public string? Title { get; set; }
    public string? DefaultPath { get; set; }
    public FileFilter[]? Filters { get; set; }
}
