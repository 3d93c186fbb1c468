using TheBrain.Sys.Logging;
using VulcanShared.Pages.ContentWindow;

namespace Norvanex.Services;

/// <summary>
/// The .md default app on Linux, read and set where xdg-mime keeps it (the freedesktop MIME applications spec):
/// the [Default Applications] group of mimeapps.list, the app being the desktop entry the installer puts in an
/// applications folder.
/// </summary>
public sealed class LinuxLocalFileAssociations : ILocalFileAssociations
{
    private static readonly ILogger logger = LogManager.GetLogger("Norvanex.Services.LinuxLocalFileAssociations");

    private const string DesktopId = "com.welrelio.norvanex.desktop";
    private const string MarkdownType = "text/markdown";
    private const string DefaultsGroup = "[Default Applications]";

    public bool ConfirmsInSystemUi => false;

    public Task<DefaultAppState> GetMarkdownStateAsync()
    {
        var dataDirs = new[] { DataHome }.Concat(XdgDirs("XDG_DATA_DIRS", "/usr/local/share:/usr/share")).ToList();
        if (!dataDirs.Any(dir => File.Exists(Path.Combine(dir, "applications", DesktopId))))
            return Task.FromResult(DefaultAppState.NotInstalled);

        var lists = new[] { ConfigHome }.Concat(XdgDirs("XDG_CONFIG_DIRS", "/etc/xdg"))
            .Concat(dataDirs.Select(dir => Path.Combine(dir, "applications")))
            .Select(dir => Path.Combine(dir, "mimeapps.list"));
        string? current = lists.Select(ReadDefault).FirstOrDefault(id => id is not null);
        if (current is null) return Task.FromResult(DefaultAppState.NotDefault);
        return Task.FromResult(current == DesktopId ? DefaultAppState.ThuleDisplaying : DefaultAppState.OtherProgram);
    }

    public Task<string?> MakeDefaultForMarkdownAsync()
    {
        string path = Path.Combine(ConfigHome, "mimeapps.list");
        try
        {
            var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
            int group = lines.FindIndex(line => line.Trim() == DefaultsGroup);
            if (group < 0)
            {
                lines.Add(DefaultsGroup);
                group = lines.Count - 1;
            }
            int end = lines.FindIndex(group + 1, line => line.TrimStart().StartsWith('['));
            if (end < 0) end = lines.Count;
            for (int i = end - 1; i > group; i--)
                if (IsMarkdownEntry(lines[i])) lines.RemoveAt(i);
            lines.Insert(group + 1, MarkdownType + "=" + DesktopId + ";");
            Directory.CreateDirectory(ConfigHome);
            File.WriteAllLines(path, lines);
            return Task.FromResult<string?>(null);
        }
        catch (Exception exception)
        {
            logger.Warn(LogMessage.Create("Could not make the app the default for Markdown: " + exception.Message));
            return Task.FromResult<string?>(exception.Message);
        }
    }

    private static string? ReadDefault(string listPath)
    {
        if (!File.Exists(listPath)) return null;
        bool inDefaults = false;
        foreach (string raw in File.ReadLines(listPath))
        {
            string line = raw.Trim();
            if (line.StartsWith('[')) inDefaults = line == DefaultsGroup;
            else if (inDefaults && IsMarkdownEntry(line))
                return line[(line.IndexOf('=') + 1)..].Split(';', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        }
        return null;
    }

    private static bool IsMarkdownEntry(string line) => line.Split('=')[0].Trim() == MarkdownType;

    private static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    private static string ConfigHome => Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } dir
        ? dir : Path.Combine(Home, ".config");

    private static string DataHome => Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } dir
        ? dir : Path.Combine(Home, ".local", "share");

    private static IEnumerable<string> XdgDirs(string variable, string fallback) =>
        (Environment.GetEnvironmentVariable(variable) is { Length: > 0 } dirs ? dirs : fallback)
        .Split(':', StringSplitOptions.RemoveEmptyEntries);
}
