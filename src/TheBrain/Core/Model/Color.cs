namespace TheBrain.Core.Model;

/// <summary>An RGBA colour of brain data.</summary>
public record Color(byte R, byte G, byte B, byte A = 255);
