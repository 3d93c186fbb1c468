using Norvanex.Services;
using VulcanShared.Pages.ContentWindow;
using VulcanShared.Services;
using Xunit;

namespace Norvanex.Tests;

/// <summary>Desktop integration: clipboard, files, associations, notifications, tray, quick capture, updates, deep links.</summary>
public class DesktopTests
{
    private static string ScratchHome()
    {
        var home = Path.Combine(Path.GetTempPath(), "norvanex-desktop-" + Guid.NewGuid());
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("HOME", home);
        foreach (var name in new[] { "XDG_CONFIG_HOME", "XDG_DATA_HOME", "XDG_CONFIG_DIRS", "XDG_DATA_DIRS" })
            Environment.SetEnvironmentVariable(name, null);
        return home;
    }

    [Fact]
    public async Task MarkdownAssociationIsReadAndSetThroughMimeappsList()
    {
        var home = ScratchHome();
        Environment.SetEnvironmentVariable("XDG_DATA_DIRS", Path.Combine(home, "none"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_DIRS", Path.Combine(home, "none"));
        var associations = new LinuxLocalFileAssociations();
        Assert.Equal(DefaultAppState.NotInstalled, await associations.GetMarkdownStateAsync());

        var applications = Directory.CreateDirectory(Path.Combine(home, ".local", "share", "applications")).FullName;
        File.WriteAllText(Path.Combine(applications, "com.welrelio.norvanex.desktop"), "[Desktop Entry]\nName=TheBrain\n");
        Assert.Equal(DefaultAppState.NotDefault, await associations.GetMarkdownStateAsync());

        var list = Path.Combine(home, ".config", "mimeapps.list");
        Directory.CreateDirectory(Path.GetDirectoryName(list)!);
        File.WriteAllText(list, "[Added Associations]\ntext/markdown=vim.desktop;\n[Default Applications]\ntext/markdown=vim.desktop;\ntext/plain=vim.desktop;\n");
        Assert.Equal(DefaultAppState.OtherProgram, await associations.GetMarkdownStateAsync());

        Assert.Null(await associations.MakeDefaultForMarkdownAsync());
        Assert.Equal(DefaultAppState.ThuleDisplaying, await associations.GetMarkdownStateAsync());
        var text = File.ReadAllText(list);
        Assert.Contains("[Added Associations]\ntext/markdown=vim.desktop;", text);
        Assert.Contains("[Default Applications]\ntext/markdown=com.welrelio.norvanex.desktop;\ntext/plain=vim.desktop;", text);
        Assert.Single(text.Split('\n'), line => line.StartsWith("text/markdown=com."));
    }

    [Fact]
    public void WindowsFileTypesFallBackToTheDefaultListOffWindows()
    {
        var types = new WindowsFileTypeAccessor().GetKnownFileTypes();
        Assert.Equal(new DefaultFileTypeAccessor().GetKnownFileTypes(), types);
        Assert.Contains(types, type => type.Extension == ".md");
    }

    [Fact]
    public void BrzPathsQueuedForAWindowAreHandedOverOnce()
    {
        var queue = new BrzFileOpenQueue();
        queue.Enqueue(3, ["/tmp/a.brz"]);
        queue.Enqueue(3, ["/tmp/b.brz"]);
        Assert.True(queue.HasPaths(3));
        Assert.False(queue.HasPaths(4));
        Assert.Equal(["/tmp/a.brz", "/tmp/b.brz"], queue.TakeAll(3));
        Assert.False(queue.HasPaths(3));
        Assert.Empty(queue.TakeAll(3));
    }
}
