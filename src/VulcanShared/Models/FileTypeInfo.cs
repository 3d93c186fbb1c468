namespace VulcanShared.Models;

/// <summary>A document type a new file can be made of: its extension, its name and an optional template file.</summary>
public sealed record FileTypeInfo(string Extension, string Description, string? TemplatePath);
