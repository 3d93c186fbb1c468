using System.Text.Json;

namespace VulcanShared.QuickThoughts;

/// <summary>
/// The files added to quick notes, each in its own folder under the user's upload root, its state in a .json file beside the folder,
/// until the note is sent to the data source. A note composed for another account than the signed-in one is refused.
/// </summary>
public class QuickThoughtCaptureFiles(Func<Guid?> currentUser, Func<Guid, string> rootFor, IQuickThoughtsDataSource dataSource)
{
    public async Task<QuickThoughtCaptureFileReply> AddAsync(Guid? composedFor, Guid fileId, Guid clientNoteId, string name, long length,
        string? contentType, Func<CancellationToken, Task<Stream>> open, bool owned)
    {
        // The stream is opened before any check so that the finally disposes it on every return
        // when owned. When it is not owned, the caller disposes it.
        var stream = await open(CancellationToken.None);
        try
        {
            // A null composedFor means the signed-in user. No signed-in user also gives Conflict.
            if (Root(composedFor) is not { } root)
                return new(StatusCodes.Conflict, "The note was composed for another account.");
            // Only the last path part is kept, so the file cannot leave its folder: "../a.txt"
            // becomes "a.txt".
            name = Path.GetFileName(name.Trim());
            if (name.Length == 0)
                return new(StatusCodes.BadRequest, "The file needs a name.");
            // "N" gives 32 hex digits without hyphens. The same id always maps to the same folder.
            var folder = Path.Combine(root, fileId.ToString("N"));
            // An existing folder means the id was used before. It is left untouched.
            if (Directory.Exists(folder))
                return new(StatusCodes.Conflict, "The file was already added.");
            Directory.CreateDirectory(folder);
            await using (var target = File.Create(Path.Combine(folder, name)))
                await stream.CopyToAsync(target);
            var written = new FileInfo(Path.Combine(folder, name)).Length;
            // The bytes on disk must match the declared length (900 of 1000 fails). The folder is
            // removed before any state file is written, so nothing of the upload stays.
            if (written != length)
            {
                Directory.Delete(folder, true);
                return new(StatusCodes.BadRequest, $"Received {written} of {length} bytes.");
            }
            // Kept starts false, so the uploads host may clear the file once it is stale.
            var state = new QuickThoughtCaptureFileState(fileId, clientNoteId, name, length, contentType, false, DateTime.UtcNow);
            WriteState(folder, state);
            return new(StatusCodes.Ok, state);
        }
        finally
        {
            if (owned)
                await stream.DisposeAsync();
        }
    }

    /// <summary>The states of the files still held; with check, only those whose content is whole on disk.</summary>
    public QuickThoughtCaptureFileReply Status(Guid? composedFor, List<Guid>? fileIds, bool check)
    {
        if (Root(composedFor) is not { } root)
            return new(StatusCodes.Conflict, "The note was composed for another account.");
        // Null ids mean none. Ids without a readable state are left out rather than reported.
        var files = (fileIds ?? new()).Select(id => Path.Combine(root, id.ToString("N")))
            .Select(folder => (Folder: folder, State: ReadState(folder)))
            .Where(f => f.State != null && (!check || new FileInfo(Path.Combine(f.Folder, f.State.Name)) is { Exists: true } file && file.Length == f.State.ByteLength))
            .Select(f => f.State!).ToList();
        return new(StatusCodes.Ok, files);
    }

    /// <summary>
    /// Files are marked one by one. An unknown id gives NotFound, but the ids before it stay kept.
    /// </summary>
    public Task<QuickThoughtCaptureFileReply> KeepAsync(Guid? composedFor, List<Guid>? fileIds)
        => Task.FromResult(Update(composedFor, fileIds ?? new(), (_, state) => state with { Kept = true }, false));

    public QuickThoughtCaptureFileReply Remove(Guid? composedFor, Guid fileId)
    {
        if (Root(composedFor) is not { } root)
            return new(StatusCodes.Conflict, "The note was composed for another account.");
        var folder = Path.Combine(root, fileId.ToString("N"));
        // A state file left without its folder still gives NotFound here.
        if (!Directory.Exists(folder))
            return new(StatusCodes.NotFound);
        Directory.Delete(folder, true);
        File.Delete(StatePath(folder));
        return new(StatusCodes.NoContent);
    }

    public Task<QuickThoughtCaptureFileReply> RenameAsync(Guid? composedFor, Guid fileId, string name)
    {
        // A null name counts as empty and gives BadRequest.
        name = Path.GetFileName(name?.Trim() ?? "");
        if (name.Length == 0)
            return Task.FromResult(new QuickThoughtCaptureFileReply(StatusCodes.BadRequest, "The file needs a name."));
        return Task.FromResult(Update(composedFor, new() { fileId }, (folder, state) =>
        {
            // The file is moved before the state is written. If the move throws, the state keeps
            // the old name.
            File.Move(Path.Combine(folder, state.Name), Path.Combine(folder, name), true);
            return state with { Name = name };
        }, true));
    }

    /// <summary>Copies the file to its own folder under the temp root; the body is the copy's path.</summary>
    public async Task<QuickThoughtCaptureFileReply> PlaceCopyAsync(Guid? composedFor, Guid fileId, string tempRoot)
    {
        if (Find(composedFor, fileId) is not { } found)
            return new(StatusCodes.NotFound);
        // The copy goes to tempRoot/{id}/{name}. File.Create overwrites an earlier copy.
        var target = Path.Combine(tempRoot, fileId.ToString("N"), found.State.Name);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        await using (var source = File.OpenRead(found.Path))
        await using (var copy = File.Create(target))
            await source.CopyToAsync(copy);
        return new(StatusCodes.Ok, target);
    }

    /// <summary>An image file's content to show as its thumbnail.</summary>
    public QuickThoughtCaptureFileReply OpenThumbnail(Guid? composedFor, Guid fileId)
    {
        // Only content types starting with "image/" qualify, such as "image/png". The opened
        // stream goes to the reply, and whoever sends it must dispose it.
        if (Find(composedFor, fileId) is not { } found || found.State.ContentType?.StartsWith("image/") != true)
            return new(StatusCodes.NotFound);
        return new(StatusCodes.Ok, new QuickThoughtCaptureThumbnail(File.OpenRead(found.Path), found.State.ContentType));
    }

    /// <summary>Sends the note with its files to the data source, then clears their uploads.</summary>
    public async Task<QuickThoughtCaptureFileReply> SendNoteAsync(Guid? composedFor, QuickThoughtCaptureRequest request)
    {
        if (User(composedFor) is not { } userId)
            return new(StatusCodes.Conflict, "The note was composed for another account.");
        var files = new List<(QuickThoughtCaptureFileState, string)>();
        // Every file must be held for this very client note. The first miss returns before
        // anything is sent.
        foreach (var fileId in request.FileIds ?? new())
        {
            if (Find(composedFor, fileId) is not { } found || found.State.ClientNoteId != request.ClientNoteId)
                return new(StatusCodes.NotFound, $"The file {fileId} is not held for this note.");
            files.Add((found.State, found.Path));
        }
        // A note with blank text and no files is refused.
        if (string.IsNullOrWhiteSpace(request.Text) && files.Count == 0)
            return new(StatusCodes.BadRequest, "The note is empty.");
        var id = await dataSource.AddNoteAsync(userId, request, files);
        // Uploads are deleted only after the data source returns. If AddNoteAsync throws, they
        // stay held.
        foreach (var (_, path) in files)
        {
            Directory.Delete(Path.GetDirectoryName(path)!, true);
            File.Delete(StatePath(Path.GetDirectoryName(path)!));
        }
        return new(StatusCodes.Ok, new { id });
    }

    internal static QuickThoughtCaptureFileState? ReadState(string folder)
    {
        var path = StatePath(folder);
        // A missing state file, invalid JSON or a JSON null gives null. Other IO errors propagate.
        try { return File.Exists(path) ? JsonSerializer.Deserialize<QuickThoughtCaptureFileState>(File.ReadAllText(path)) : null; }
        catch (JsonException) { return null; }
    }

    private static void WriteState(string folder, QuickThoughtCaptureFileState state)
        => File.WriteAllText(StatePath(folder), JsonSerializer.Serialize(state));

    /// <summary>Beside the folder, so that no file's name can take its place.</summary>
    internal static string StatePath(string folder) => folder + ".json";

    /// <summary>
    /// A null composedFor accepts whoever is signed in. A mismatch or no current user gives null.
    /// </summary>
    private Guid? User(Guid? composedFor)
        => currentUser() is { } user && (composedFor == null || composedFor == user) ? user : null;

    private string? Root(Guid? composedFor) => User(composedFor) is { } user ? rootFor(user) : null;

    private (QuickThoughtCaptureFileState State, string Path)? Find(Guid? composedFor, Guid fileId)
    {
        if (Root(composedFor) is not { } root)
            return null;
        var folder = Path.Combine(root, fileId.ToString("N"));
        return ReadState(folder) is { } state ? (state, Path.Combine(folder, state.Name)) : null;
    }

    /// <summary>
    /// Each changed state is written as it goes, so a NotFound part-way leaves the earlier files
    /// changed. With single, the reply holds the first state only.
    /// </summary>
    private QuickThoughtCaptureFileReply Update(Guid? composedFor, List<Guid> fileIds, Func<string, QuickThoughtCaptureFileState, QuickThoughtCaptureFileState> change, bool single)
    {
        if (Root(composedFor) is not { } root)
            return new(StatusCodes.Conflict, "The note was composed for another account.");
        var states = new List<QuickThoughtCaptureFileState>();
        foreach (var fileId in fileIds)
        {
            var folder = Path.Combine(root, fileId.ToString("N"));
            if (ReadState(folder) is not { } state)
                return new(StatusCodes.NotFound, $"The file {fileId} is not held.");
            WriteState(folder, state = change(folder, state));
            states.Add(state);
        }
        return new(StatusCodes.Ok, single ? states[0] : states);
    }

    private static class StatusCodes
    {
        public const int Ok = 200, NoContent = 204, BadRequest = 400, NotFound = 404, Conflict = 409;
    }
}
