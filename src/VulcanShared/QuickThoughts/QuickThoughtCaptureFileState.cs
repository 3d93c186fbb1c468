namespace VulcanShared.QuickThoughts;

/// <summary>A file added to a quick note before it is sent; kept files outlive the clean-up of stale uploads.</summary>
public record QuickThoughtCaptureFileState(Guid FileId, Guid ClientNoteId, string Name, long ByteLength, string? ContentType, bool Kept, DateTime Added);
