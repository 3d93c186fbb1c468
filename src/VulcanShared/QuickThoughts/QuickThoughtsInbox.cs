using System.Text.Json;
using TheBrain.Core;

namespace VulcanShared.QuickThoughts;

/// <summary>Keeps sent quick notes on this device: each in its own folder under QuickThoughts/user, note.json beside its files.</summary>
public class QuickThoughtsInbox(CoreConfiguration configuration) : IQuickThoughtsDataSource
{
    public string Root { get; } = Path.Combine(configuration.ApplicationDataDirectory, "QuickThoughts");

    public async Task<Guid> AddNoteAsync(Guid userId, QuickThoughtCaptureRequest request, IReadOnlyList<(QuickThoughtCaptureFileState State, string Path)> files)
    {
        var id = Guid.NewGuid();
        var folder = Directory.CreateDirectory(Path.Combine(Root, userId.ToString("N"), id.ToString("N"))).FullName;
        foreach (var (state, path) in files)
            File.Copy(path, Path.Combine(folder, state.Name), true);
        var note = new { id, request.ClientNoteId, request.Text, Files = files.Select(f => f.State.Name), Sent = DateTime.UtcNow };
        await File.WriteAllTextAsync(Path.Combine(folder, "note.json"), JsonSerializer.Serialize(note));
        return id;
    }
}
