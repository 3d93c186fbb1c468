namespace VulcanShared.QuickThoughts;

public record QuickThoughtCaptureThumbnail(Stream Content, string ContentType);
