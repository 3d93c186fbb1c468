namespace VulcanShared.QuickThoughts;

/// <summary>An HTTP status and the body to answer a quick window's request with.</summary>
public record QuickThoughtCaptureFileReply(int Status, object? Body = null);
