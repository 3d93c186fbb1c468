// Stand-in for ElectronNET.API.WebContents: a window's page; it records the URL it loads and prints it so a person can open it.
using ElectronNET.API.Entities;

namespace ElectronNET.API;

public class WebContents
{
    private readonly BrowserWindow _window;
    private readonly List<string> _executedScripts = new();

    internal WebContents(BrowserWindow window) => _window = window;

    public string? Url { get; private set; }
    public IReadOnlyList<string> ExecutedScripts => _executedScripts;

    public Task<string> GetUrl() => Task.FromResult(Url ?? string.Empty);

    public Task LoadURLAsync(string url)
    {
        Url = url;
        Console.WriteLine($"window {_window.Id} loads {url}");
        return Task.CompletedTask;
    }

    /// <summary>No renderer runs here: the script is recorded and the answer is default.</summary>
    public Task<T> ExecuteJavaScriptAsync<T>(string code, bool userGesture = false)
    {
        lock (_executedScripts) _executedScripts.Add(code);
        return Task.FromResult(default(T)!);
    }

    /// <summary>The machine's printers: none until a test adds some.</summary>
    public static List<PrinterInfo> Printers { get; } = new();

    public Task<PrinterInfo[]> GetPrintersAsync() => Task.FromResult(Printers.ToArray());
}
