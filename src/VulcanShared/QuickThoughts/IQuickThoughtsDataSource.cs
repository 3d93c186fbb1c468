namespace VulcanShared.QuickThoughts;

/// <summary>Where sent quick notes go, with their files (paths of the uploads).</summary>
public interface IQuickThoughtsDataSource
{
    Task<Guid> AddNoteAsync(Guid userId, QuickThoughtCaptureRequest request, IReadOnlyList<(QuickThoughtCaptureFileState State, string Path)> files);
}
