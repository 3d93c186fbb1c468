namespace TheBrain.Core;

public enum OsType { Unknown, Windows, Mac, Linux, Android, iOS }

/// <summary>The kind of host the backend runs in.</summary>
public enum EnvironmentType { Unknown, Electron, Maui, Web }
