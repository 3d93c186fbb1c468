namespace VulcanShared.QuickThoughts;

/// <summary>A note sent from the quick window, with the ids of the files added to it.</summary>
public record QuickThoughtCaptureRequest(Guid ClientNoteId, string? Text, List<Guid>? FileIds);

public record QuickThoughtCaptureFileStatusRequest(List<Guid> FileIds, bool Check);

public record QuickThoughtCaptureFileKeepRequest(List<Guid> FileIds);

public record QuickThoughtCaptureFileRenameRequest(string Name);

public record QuickThoughtMarkdownPasteRequest(string Markdown);

public record AlwaysOnTopRequest(bool Enabled);

public record OpenUrlRequest(string Url);

public record UnsentRequest(bool HasUnsent);
