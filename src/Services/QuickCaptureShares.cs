/*
 * Holds shared content in process-wide state until the web app takes it. Text and links are kept
 * as SharedContent items, plain files as a queue of paths, and folders only as a count.
 * ImportMailbox claims each mailbox directory by renaming it to .taken, reads its share.json and
 * files, and passes them through Add. The directory is then deleted at once, or later by Release
 * once its files are taken. TakeContent and Done form a peek-then-acknowledge pair, while
 * TakeFiles drains files and folders in one step.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using TheBrain.Cloud.Core;
using TheBrain.Sys.Logging;
using VulcanShared.QuickThoughts;

namespace Norvanex.Services;

/// <summary>
/// Collects content shared into the quick capture share mailbox (text, links, files and folders) and holds
/// it until the web app takes it.
/// </summary>
public static class QuickCaptureShares
{
    /// <summary>
    /// App Group container that holds the share mailbox.
    /// </summary>
    private const string GroupContainer = "TEAM_ID.com.example.norvanex";

    private static readonly ILogger logger = LogManager.GetLogger("Norvanex.Services.QuickCaptureShares");

    // Mailbox items older than this are deleted instead of imported.
    private static readonly TimeSpan StaleAfter = TimeSpan.FromDays(1);
    /// <summary>
    /// Guards _content, _files and _folders. Every access to them in this class happens inside this
    /// lock.
    /// </summary>
    private static readonly object _lock = new();
    private static readonly List<SharedContent> _content = [];
    private static readonly List<string> _files = [];
    /// <summary>
    /// Only a count is kept for folders, so TakeFiles can report how many were shared but not which
    /// ones.
    /// </summary>
    private static int _folders;

    /// <summary>
    /// Adds shared paths: folders are counted, link files become links, other existing files are queued.
    /// </summary>
    public static void AddPaths(IEnumerable<string> paths)
    {
        // Gets a fresh empty list because Add appends the links it reads from link files to the
        // list it is given.
        Add(null, [], paths);
    }

    /// <summary>
    /// Returns true when at least one item was processed without an exception, even an empty one.
    /// Returns false when there is no mailbox, it cannot be listed, or nothing was imported.
    /// </summary>
    public static bool ImportMailbox()
    {
        string? root = MailboxRoot;
        if (root == null || !Directory.Exists(root))
        {
            return false;
        }
        string[] items;
        try
        {
            items = Directory.GetDirectories(root);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.Warn("Quick capture: the share mailbox could not be read: " + ex.Message, 58);
            return false;
        }
        bool imported = false;
        foreach (string item in items)
        {
            try
            {
                // Items ending in .partial or .taken are never imported. They are only deleted
                // once their last write is more than a day old, which also clears a .taken left
                // here after a read failed.
                if (Path.GetExtension(item) is ".partial" or ".taken")
                {
                    if (DateTime.UtcNow - Directory.GetLastWriteTimeUtc(item) > StaleAfter)
                    {
                        Directory.Delete(item, true);
                    }

                    continue;
                }
                if (DateTime.UtcNow - Directory.GetLastWriteTimeUtc(item) > StaleAfter)
                {
                    Directory.Delete(item, true);
                    continue;
                }
                // The rename claims the item before it is read, so a later ImportMailbox call
                // skips it instead of importing it twice.
                string taken = item + ".taken";
                Directory.Move(item, taken);
                // A missing share.json throws an IOException, which is caught below and leaves the
                // .taken directory for the stale cleanup.
                var (text, links, folders) = ReadManifest(Path.Combine(taken, "share.json"));
                if (folders > 0)
                {
                    lock (_lock)
                    {
                        _folders += folders;
                    }
                }
                string files = Path.Combine(taken, "files");
                // Add counts only the paths it queues as plain files. With 0 (for example text and
                // two links, no files), nothing will point into the directory later, so it is
                // deleted now. Otherwise its files stay on disk until the queued paths are taken
                // and passed to Release.
                var added = Add(text, links, Directory.Exists(files) ? Directory.GetFiles(files, "*", SearchOption.AllDirectories) : []);
                if (added == 0)
                {
                    Directory.Delete(taken, true);
                }
                imported = true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                logger.Warn("Quick capture: a shared item could not be read: " + ex.Message, 90);
            }
        }
        return imported;
    }

    /// <summary>
    /// Deletes the mailbox items that hold the given paths; paths outside the mailbox are ignored.
    /// </summary>
    public static void Release(IEnumerable<string> paths)
    {
        string? root = MailboxRoot;
        if (root == null)
        {
            return;
        }
        foreach (string path in paths)
        {
            // For the path root/abc.taken/files/x.png this gives "abc.taken/files/x.png". A path
            // outside the root starts with ".." or stays rooted, and is skipped.
            string relative = Path.GetRelativePath(root, path);
            if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative))
            {
                continue;
            }
            // The first segment names the whole mailbox item, so the item's directory is deleted
            // along with its files.
            string item = Path.Combine(root, relative.Split(Path.DirectorySeparatorChar)[0]);
            try
            {
                if (Directory.Exists(item))
                {
                    Directory.Delete(item, true);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                logger.Warn("Quick capture: a taken share could not be deleted: " + ex.Message, 114);
            }
        }
    }

    /// <summary>
    /// Null on anything but macOS or in an isolated run, which makes ImportMailbox and Release do
    /// nothing.
    /// </summary>
    private static string? MailboxRoot
    {
        get
        {
            // An isolated run reads no shares.
            if (!OperatingSystem.IsMacOS() || DevelopmentIsolation.IsIsolated)
            {
                return null;
            }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Group Containers", GroupContainer, "QuickThoughtShares");
        }
    }

    /// <summary>
    /// Missing or wrong-typed fields fall back to null text, no links and 0 folders. A link without
    /// a string url is dropped.
    /// </summary>
    private static (string?, List<QuickThoughtLink>, int) ReadManifest(string path)
    {
        using JsonDocument document = JsonDocument.Parse(File.ReadAllText(path));
        var root = document.RootElement;
        string? text = root.TryGetProperty("text", out var textElement) && textElement.ValueKind == JsonValueKind.String
            ? textElement.GetString() : null;
        var links = new List<QuickThoughtLink>();
        if (root.TryGetProperty("links", out var linksElement) && linksElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var link in linksElement.EnumerateArray())
            {
                if (!link.TryGetProperty("url", out var linkUrl) || linkUrl.ValueKind != JsonValueKind.String)
                {
                    continue;
                }
                links.Add(new QuickThoughtLink
                {
                    Url = linkUrl.GetString()!,
                    Title = link.TryGetProperty("title", out var linkTitle) && linkTitle.ValueKind == JsonValueKind.String ? linkTitle.GetString() : null
                });
            }
        }
        int folders = root.TryGetProperty("folders", out var foldersElement) && foldersElement.ValueKind == JsonValueKind.Number ? foldersElement.GetInt32() : 0;
        return (text, links, folders);
    }

    /// <summary>
    /// Paths are checked in order: directory, missing, link file, plain file. The method returns
    /// only the number of plain files queued. A content item is added only when there are links or
    /// non-blank text.
    /// </summary>
    private static int Add(string? text, List<QuickThoughtLink> links, IEnumerable<string> paths)
    {
        int filesAdded = 0;
        int foldersAdded = 0;
        int missing = 0;
        int linksBefore = links.Count;
        lock (_lock)
        {
            foreach (string path in paths)
            {
                if (Directory.Exists(path))
                {
                    _folders += 1;
                    foldersAdded += 1;
                }
                else if (!File.Exists(path))
                {
                    missing += 1;
                }
                else if (QuickThoughtLinkFiles.TryRead(path) is { } link)
                {
                    links.Add(link);
                }
                else
                {
                    _files.Add(path);
                    filesAdded += 1;
                }
            }
            if (links.Count > 0 || !string.IsNullOrWhiteSpace(text))
            {
                _content.Add(new SharedContent(Guid.NewGuid(), text, links));
            }
        }
        logger.Info($"Quick capture: shared {filesAdded} file(s), {links.Count} link(s) ({links.Count - linksBefore} from link files), {foldersAdded} folder(s), text {!string.IsNullOrWhiteSpace(text)}; {missing} path(s) not found");
        return filesAdded;
    }

    /// <summary>
    /// A copy of the pending shared content, in share order - null when none. Items stay pending until Done.
    /// </summary>
    public static IReadOnlyList<SharedContent>? TakeContent()
    {
        lock (_lock)
        {
            // Returns a copy, so later Add or Done calls do not change the list the caller holds.
            return _content.Count == 0 ? null : [.. _content];
        }
    }

    /// <summary>
    /// Removes the content items with the given ids.
    /// </summary>
    public static void Done(IEnumerable<Guid> ids)
    {
        var done = ids.ToHashSet();
        lock (_lock)
        {
            _content.RemoveAll(c => done.Contains(c.Id));
        }
    }

    /// <summary>
    /// Takes the queued file paths and the folder count, and resets both.
    /// </summary>
    public static (List<string>, int) TakeFiles()
    {
        lock (_lock)
        {
            // Copying before clearing hands the caller a list that the queue no longer shares.
            var paths = _files.ToList();
            int folders = _folders;
            _files.Clear();
            _folders = 0;
            return (paths, folders);
        }
    }

    /// <summary>
    /// One shared item: its text and links.
    /// </summary>
    public sealed record SharedContent(Guid Id, string? Text, List<QuickThoughtLink> Links);
}
