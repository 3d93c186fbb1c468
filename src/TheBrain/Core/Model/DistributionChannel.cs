namespace TheBrain.Core.Model;

/// <summary>The release line an install follows for updates.</summary>
public enum DistributionChannel { Stable, Beta }
