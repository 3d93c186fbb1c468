namespace VulcanShared.Services;

/// <summary>A window's place on the screens (no position: let the system place it).</summary>
public sealed record WindowScreenBounds(int? X, int? Y, int Width, int Height);
