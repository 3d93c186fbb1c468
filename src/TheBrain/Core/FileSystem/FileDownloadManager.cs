using System.Collections.Concurrent;
using TheBrain.Core.Model;

namespace TheBrain.Core.FileSystem;

/// <summary>The files a client may fetch by a temporary id (file-download/{id}, file-display/{id}): a path or an attachment.</summary>
public class FileDownloadManager
{
    private readonly ConcurrentDictionary<(Guid ClientId, Guid TempId), DownloadTarget> _targets = new();

    public Guid AddDownloadTarget(Guid clientId, DownloadTarget target)
    {
        var tempId = Guid.NewGuid();
        _targets[(clientId, tempId)] = target;
        return tempId;
    }

    public DownloadTarget? GetDownloadTarget(Guid clientId, Guid tempId)
        => _targets.TryGetValue((clientId, tempId), out var target) ? target : null;
}

public record DownloadTarget(string? Path, Attachment? Attachment);
