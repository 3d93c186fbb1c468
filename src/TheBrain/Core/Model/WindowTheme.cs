namespace TheBrain.Core.Model;

/// <summary>How the app colours its windows.</summary>
public enum WindowTheme { Default, System, Light, Dark, Brain, HostTheme }
